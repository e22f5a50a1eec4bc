// One player of a lobby, as BepInEx and the game run it: the game's side made on the stand-ins of stubs/, the
// plugin loaded on it as BepInEx loads it, and the frames that the engine would run.
using System.Diagnostics;
using CompanyBetrayal;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;

public sealed class Player
{
    public readonly int Port;
    public readonly HUDManager Hud;
    public readonly PlayerControllerB Local;
    public readonly Plugin Plugin;
    private readonly Stopwatch clock = Stopwatch.StartNew();

    /// <summary>Opens a lobby on that port (0 takes a free one) or joins the lobby there.</summary>
    public Player(bool host, int port)
    {
        GameObject game = new GameObject();
        NetworkManager network = game.AddComponent<NetworkManager>();
        network.SetSingleton();
        if (host) Port = network.StartHost(port); else { network.StartClient(port); Port = port; }
        Hud = game.AddComponent<HUDManager>();
        Hud.chatTextField = game.AddComponent<TMP_InputField>();
        Hud.typingIndicator = game.AddComponent<TextMeshProUGUI>();
        Local = game.AddComponent<PlayerControllerB>();
        game.AddComponent<GameNetworkManager>().localPlayerController = Local;
        Plugin = new GameObject().AddComponent<Plugin>();
    }

    /// <summary>Types the line into the chat field and presses Enter.</summary>
    public void Chat(string line)
    {
        Hud.chatTextField.text = line;
        Local.isTypingChat = true;
        Hud.typingIndicator.enabled = true;
        Hud.SubmitChat_performed();
    }

    /// <summary>Runs one frame, with F8 pressed during it or not, and returns what OnGUI drew, on one line.</summary>
    public string Frame(bool f8 = false)
    {
        Time.unscaledTime = (float)clock.Elapsed.TotalSeconds;
        NetworkManager.Singleton.SendMessage("Update");
        Plugin.SendMessage("Update");
        Event.current = f8 ? new Event { type = EventType.KeyDown, keyCode = KeyCode.F8 } : null;
        Plugin.SendMessage("OnGUI");
        string drawn = string.Join(" | ", GUI.Drawn);
        GUI.Drawn.Clear();
        return drawn;
    }

    public void Quit()
    {
        Object.Destroy(Plugin);
        NetworkManager.Singleton.Shutdown();
    }
}

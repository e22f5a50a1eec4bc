// Stand-in for the game's own classes that the plugin touches: its HUD with the chat, its network manager and
// the local player. Chat lines and tips are printed to the console and kept, so that what a player sees can be read.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance;
    public TMP_InputField chatTextField;
    public TextMeshProUGUI typingIndicator;
    public readonly List<string> chatLines = new List<string>();
    public readonly List<string> tips = new List<string>();

    private void Awake() => Instance = this;

    /// <summary>The game's chat submit, which the plugin patches: posts the typed line and leaves typing mode.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SubmitChat_performed()
    {
        string line = chatTextField.text.Trim();
        if (line.Length > 0) { chatLines.Add(line); Console.WriteLine("[chat] " + line); }
        chatTextField.text = "";
        chatTextField.DeactivateInputField();
        GameNetworkManager.Instance.localPlayerController.isTypingChat = false;
        typingIndicator.enabled = false;
    }

    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1")
    {
        tips.Add(headerText + ": " + bodyText);
        Console.WriteLine("[tip] " + headerText + ": " + bodyText);
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;
    private void Awake() => Instance = this;
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour
    {
        public bool isTypingChat;
    }
}

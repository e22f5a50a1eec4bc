// The plugin as the example joins it: chat typed into the game's field, frames run, and the other players as plain
// NetworkManager peers on a free loopback port. One class, so that no two tests share the statics at once.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;

public sealed class PluginTests : IDisposable
{
    /// <summary>
    /// The names the plugin sends under; Peer reads Role as one byte and Request and Reply as
    /// two-byte-char strings.
    /// </summary>
    private const string Request = "CompanyBetrayal.Request.v2", Reply = "CompanyBetrayal.Reply.v2", Role = "CompanyBetrayal.Role.v2";
    private Player player;
    private readonly List<NetworkManager> peers = new List<NetworkManager>();
    /// <summary>
    /// Each message a peer got, in arrival order, as "Role 1" or "Reply text"; name.Split('.')[1]
    /// turns "CompanyBetrayal.Reply.v2" into "Reply".
    /// </summary>
    private readonly List<string> heard = new List<string>();

    /// <summary>
    /// xUnit disposes each test's instance; player stays null when the test never made one, and
    /// every peer is shut so that its port and threads go too.
    /// </summary>
    public void Dispose()
    {
        if (player != null) player.Quit();
        peers.ForEach(peer => peer.Shutdown());
    }

    /// <summary>A player of the lobby without the plugin: it keeps each message that reaches it.</summary>
    private NetworkManager Peer(Action<NetworkManager> start)
    {
        NetworkManager peer = new GameObject().AddComponent<NetworkManager>();
        start(peer);
        peers.Add(peer);
        // Registered only after start, since the CustomMessagingManager is made when the session
        // starts and is null before.
        peer.CustomMessagingManager.RegisterNamedMessageHandler(Role, (sender, reader) => { reader.ReadValueSafe(out byte value); heard.Add("Role " + value); });
        foreach (string name in new[] { Request, Reply })
            peer.CustomMessagingManager.RegisterNamedMessageHandler(name, (sender, reader) => { reader.ReadValueSafe(out string text, false); heard.Add(name.Split('.')[1] + " " + text); });
        return peer;
    }

    private static void Send(NetworkManager peer, ulong to, string name, Action<FastBufferWriter> write)
    {
        // 1024 bytes holds any string these tests write: 4 bytes of length plus 2 a char, e.g. 20
        // for "#RESET#"'s 7 chars wait, that is 4 + 14 = 18 bytes.
        using (FastBufferWriter writer = new FastBufferWriter(1024, Allocator.Temp, -1))
        { write(writer); peer.CustomMessagingManager.SendNamedMessage(name, to, writer, NetworkDelivery.ReliableSequenced); }
    }

    private string Frame(bool f8 = false)
    {
        // The peers' queued messages are handed on here first; player.Frame only updates
        // NetworkManager.Singleton, which is the player's own.
        peers.ForEach(peer => peer.SendMessage("Update"));
        return player.Frame(f8);
    }

    /// <summary>Runs frames until the condition holds, for five seconds at most; returns what the last one drew.</summary>
    private string Until(Func<string, bool> done)
    {
        // 500 rounds of at least 10 ms sleep gives the five seconds, plus the time the frames
        // take.
        for (int i = 0; i < 500; i++) { string drawn = Frame(); if (done(drawn)) return drawn; Thread.Sleep(10); }
        throw new TimeoutException("Nothing arrived");
    }

    /// <summary>Types a /traitor line on the host and returns the notice that answers it.</summary>
    private string Said(string line) { player.Chat(line); return player.Hud.tips.Last(); }

    private void HostWithPeers(int count)
    {
        // Port 0 takes a free port, so runs do not fight over 7777.
        player = new Player(true, 0);
        for (int i = 0; i < count; i++) Peer(peer => peer.StartClient(player.Port));
        // count + 1, because ConnectedClientsIds puts the host's own id ahead of its peers.
        Until(_ => NetworkManager.Singleton.ConnectedClientsIds.Count == count + 1);
    }

    [Fact]
    public void LoadPatchesTheChatLoadsTheIconsAndUnpatchesWhenDestroyed()
    {
        player = new Player(true, 0);
        Assert.Contains("CHAT OK | NET OK", player.Frame());
        string drawn = player.Frame(f8: true);
        Assert.Contains("<64x64> | TEST: JESTES GITEM | Wykonuj misje. Uwazaj na zdrajcow. | [TEST GRAFIKI OK (F8). To nie jest wylosowana rola.]", drawn);
        // Once destroyed, the plugin must have taken its patch off, so the game posts the command
        // as plain chat.
        UnityEngine.Object.Destroy(player.Plugin);
        player.Chat("/traitor help");
        Assert.Equal(new[] { "/traitor help" }, player.Hud.chatLines);
    }

    [Fact]
    public void ChatTakesTraitorCommandsAndLeavesTheRestToTheGame()
    {
        player = new Player(true, 0);
        player.Chat("/traitor help");
        Assert.Empty(player.Hud.chatLines);
        Assert.Equal("", player.Hud.chatTextField.text);
        Assert.False(player.Local.isTypingChat);
        Assert.False(player.Hud.typingIndicator.enabled);
        Assert.Contains("[/traitor start | stop | reroll | count N | count | role | status]", player.Frame());
        player.Chat("/traitors");
        player.Chat("hello");
        player.Chat(" ");
        Assert.Equal(new[] { "/traitors", "hello" }, player.Hud.chatLines);
        Assert.Single(player.Hud.tips);
    }

    [Fact]
    public void HostDealsExactlyTheCountAmongThreePlayersAndStopResetsThem()
    {
        HostWithPeers(2);
        Assert.Equal("COMPANY BETRAYAL: Ustawiono 2 zdrajcow na kolejne losowanie.", Said("/traitor count 2"));
        Assert.Equal("COMPANY BETRAYAL: Wylosowano 2 zdrajcow wsrod 3 graczy.", Said("/traitor start"));
        // Two peers, so two Role messages, one each.
        string card = Until(_ => heard.Count == 2);
        Assert.Contains("JESTES", card);
        // Traitors are the peers told "Role 1" plus the host when its own card reads "JESTES
        // ZDRAJCA"; with count 2 this must sum to 2.
        Assert.Equal(2, heard.Count(h => h == "Role 1") + (card.Contains("JESTES ZDRAJCA") ? 1 : 0));
        Frame(f8: true);
        Said("/traitor role");
        // After the F8 test card, /traitor role must bring back the dealt card; the part before "
        // | [" is compared, which leaves out the notice box.
        Assert.StartsWith(card.Split(" | [")[0], Frame());
        Assert.Equal("COMPANY BETRAYAL: Gra juz trwa. Uzyj /traitor reroll albo /traitor stop.", Said("/traitor start"));
        Said("/traitor stop");
        // Stop must send the reset reply to both peers and take the host's card off the screen.
        Assert.DoesNotContain("JESTES", Until(_ => heard.Count(h => h == "Reply #RESET#") == 2));
    }

    [Fact]
    public void ClientAsksTheHostAndShowsWhatTheHostSends()
    {
        int port = 0;
        // The host peer takes id 0 and hands out ids from 1 upwards, so the player joins as client
        // 1, where the Sends below go.
        NetworkManager host = Peer(peer => port = peer.StartHost(0));
        player = new Player(false, port);
        player.Chat("/traitor status");
        Until(_ => heard.Contains("Request /traitor status"));
        Send(host, 1, Reply, writer => writer.WriteValueSafe("Tryb: nieaktywny", false));
        Until(drawn => drawn.Contains("[Tryb: nieaktywny]"));
        Send(host, 1, Role, writer => writer.WriteValueSafe((byte)1));
        Assert.Contains("<64x64> | JESTES ZDRAJCA", Until(drawn => drawn.Contains("JESTES")));
        Send(host, 1, Reply, writer => writer.WriteValueSafe("#RESET#", false));
        Assert.DoesNotContain("JESTES", Until(drawn => drawn.Contains("[Rozgrywka zdrajcow zakonczona.]")));
    }

    [Fact]
    public void ClientReportsACommandTooLongForTheBuffer()
    {
        int port = 0;
        Peer(peer => port = peer.StartHost(0));
        player = new Player(false, port);
        // 259 chars, 522 bytes at two bytes a char with the 4-byte length, must fail to send; the
        // 249-char line below, 502 bytes, must reach the host.
        player.Chat("/traitor " + new string('x', 250));
        Assert.Equal("COMPANY BETRAYAL: Nie udalo sie wyslac komendy.", player.Hud.tips.Last());
        player.Chat("/traitor " + new string('x', 240));
        Until(_ => heard.Count == 1);
    }

    [Fact]
    public void HostRefusesTooFewPlayersTooManyTraitorsAndABadCount()
    {
        player = new Player(true, 0);
        // A host alone is one player, below the minimum of two.
        Assert.Equal("COMPANY BETRAYAL: Potrzeba minimum 2 graczy.", Said("/traitor start"));
        Peer(peer => peer.StartClient(player.Port));
        Until(_ => NetworkManager.Singleton.ConnectedClientsIds.Count == 2);
        Said("/traitor count 2");
        // Two traitors among two players is refused; at most one is allowed.
        Assert.Equal("COMPANY BETRAYAL: Za duzo zdrajcow! Maksymalnie 1 dla 2 graczy.", Said("/traitor start"));
        Said("/traitor count 1");
        Assert.Equal("COMPANY BETRAYAL: Wylosowano 1 zdrajcow wsrod 2 graczy.", Said("/traitor start"));
        Assert.Equal("COMPANY BETRAYAL: Ustawiona liczba zdrajcow: 1", Said("/traitor count"));
        // Zero and a word both get the same usage notice, and the count set before stays.
        Assert.Equal("COMPANY BETRAYAL: Uzycie: /traitor count 2 (liczba >= 1)", Said("/traitor count 0"));
        Assert.Equal("COMPANY BETRAYAL: Uzycie: /traitor count 2 (liczba >= 1)", Said("/traitor count dwa"));
    }

    [Fact]
    public void HostRefusesAPeersHostOnlyCommandAndResendsItsRole()
    {
        HostWithPeers(1);
        NetworkManager peer = peers[0];
        Send(peer, NetworkManager.ServerClientId, Request, writer => writer.WriteValueSafe("/traitor count 1", false));
        // A peer may not set the count; the host answers it with a refusal reply.
        Until(_ => heard.Contains("Reply Tylko host moze uzyc tej komendy."));
        Said("/traitor start");
        // The refusal, then the peer's role from the start.
        Until(_ => heard.Count == 2);
        Send(peer, NetworkManager.ServerClientId, Request, writer => writer.WriteValueSafe("/traitor role", false));
        Until(_ => heard.Count == 3);
        // Asking for its role again must resend exactly the role message dealt at start.
        Assert.Equal(heard[1], heard[2]);
    }

    [Fact]
    public void ShutdownDropsTheRoundAndANewSessionRegistersAgain()
    {
        HostWithPeers(1);
        Said("/traitor start");
        NetworkManager.Singleton.Shutdown();
        // Ending the session must drop the round, so the card goes and the plugin waits for a
        // network.
        Assert.DoesNotContain("JESTES", Until(drawn => drawn.Contains("NET WAIT")));
        // A fresh NetworkManager made the Singleton stands for a new session; the plugin is
        // expected to register its handlers on it again.
        NetworkManager session = new GameObject().AddComponent<NetworkManager>();
        session.SetSingleton();
        session.StartHost(0);
        Until(drawn => drawn.Contains("NET OK"));
        Assert.Equal("COMPANY BETRAYAL: Nie masz jeszcze roli. Host musi wpisac /traitor start.", Said("/traitor role"));
        // Players are 1 because the new host is alone, and the count is back at 1.
        Assert.Equal("COMPANY BETRAYAL: Tryb: nieaktywny; zdrajcy: 1; gracze: 1", Said("/traitor status"));
    }
}

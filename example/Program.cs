// Starts one player of a lobby: "host [port]" opens it, "client [port]" joins it, on 127.0.0.1 and port 7777 unless
// given. Each line typed is chat, "F8" presses F8; the frames run, about 20 a second, until standard input ends.
using System;
using System.Collections.Concurrent;
using System.Threading;
using Unity.Netcode;

if (args.Length == 0 || (args[0] != "host" && args[0] != "client"))
{
    Console.WriteLine("usage: dotnet run --project example -- host|client [port]");
    return 1;
}
Player player = new Player(args[0] == "host", args.Length > 1 ? int.Parse(args[1]) : 7777);
Console.WriteLine($"In the lobby on 127.0.0.1:{player.Port} as client {NetworkManager.Singleton.LocalClientId}");

ConcurrentQueue<string> typed = new ConcurrentQueue<string>();
Thread input = new Thread(() => { for (string line; (line = Console.ReadLine()) != null;) typed.Enqueue(line); }) { IsBackground = true };
input.Start();
string shown = null;
while (input.IsAlive || !typed.IsEmpty)
{
    bool f8 = false;
    if (typed.TryDequeue(out string line)) { if (line.Trim() == "F8") f8 = true; else player.Chat(line); }
    string drawn = player.Frame(f8);
    if (drawn != shown) Console.WriteLine("[screen] " + (shown = drawn));
    Thread.Sleep(50);
}
player.Quit();
return 0;

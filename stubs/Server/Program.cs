// Stand-in servers' console: ports from --chat/--game/--relay/--model (0 = a free port), commands from standard input.
using System;
using StandInServer;

int Port(string name, int fallback)
{
    int i = Array.IndexOf(args, "--" + name);
    return i >= 0 && i + 1 < args.Length ? int.Parse(args[i + 1]) : fallback;
}

Servers servers = new Servers(Port("chat", 6667), Port("game", 7777), Port("relay", 8888), Port("model", 8080), Console.Out);
servers.Start();
string line;
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
{
    servers.Execute(line);
}
servers.Stop();

using System;
using FishVsHunters.Example;

// Loads the plugin as BepInEx does, then runs frames while reading one command a line from
// standard input; end of input quits.
BepInEx.Paths.ConfigPath = System.IO.Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
Host.LoadPlugins(typeof(FishVsHunters.Plugin).Assembly);
var host = new Host(Console.Out);
host.Frames(Host.FrameTime);
string line;
while ((line = Console.ReadLine()) != null)
    if (!host.Execute(line)) return 0;
host.Execute("quit");
return 0;

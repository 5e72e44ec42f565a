// The host example: does what BepInEx and the engine do for a plug-in, and no more.
// dotnet run --project examples/Host -- <WhiteKnuckle|Guns|RainWorld> [frames]
// Key names come from standard input, one line a frame (several names on a line are pressed together).
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

string mod = args.Length > 0 ? args[0] : "Guns";
int frames = args.Length > 1 ? int.Parse(args[1]) : 120;

Assembly assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, $"PortalGun.{mod}.dll"));
Type pluginType = assembly.GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
Console.WriteLine($"[host] loading {pluginType.FullName} from {assembly.GetName().Name}");

new GameObject("BepInEx_Manager").AddComponent(pluginType);
Assembly.GetExecutingAssembly().GetType(mod == "RainWorld" ? "RainWorldLevel" : "WhiteKnuckleLevel")
    .GetMethod("SetUp").Invoke(null, null);

TextReader keys = Console.IsInputRedirected ? Console.In : TextReader.Null;
for (int i = 0; i < frames; i++)
{
    string line = keys.ReadLine();
    if (line != null)
        foreach (string key in line.Split(' ', StringSplitOptions.RemoveEmptyEntries)) EngineLoop.Press(key);
    EngineLoop.Frame();
}
Console.WriteLine($"[host] ran {frames} frames");

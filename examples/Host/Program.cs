// The README's start: plays the loader, the game and the test lab for the mod, and no more.
// Lines naming a test hook ("stt.x args") go to the test lab; any other line goes to the game console.
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using KydlCore.Common;
using UnityEngine;

Paths.ConfigPath = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "SteveTheTroll-host", "config")).FullName;

// The loader: finds the plug-in class in the mod's assembly and creates it on a GameObject (its Awake runs).
Assembly mod = Assembly.Load("SteveTheTroll");
System.Type pluginType = mod.GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
new GameObject("BepInEx_Manager").AddComponent(pluginType);

// The game: its start-up (the vanilla prefabs become available), then a local player in the world.
GameStandIn.Boot();
GameStandIn.SpawnLocalPlayer(Vector3.zero);
EngineLoop.Run(50);

string line;
while ((line = System.Console.In.ReadLine()) != null)
{
    line = line.Trim();
    if (line.Length == 0 || line.StartsWith("#")) continue;
    System.Console.Out.WriteLine("> " + line);
    if (TestLab.IsHook(line)) System.Console.Out.WriteLine(TestLab.Call(line));
    else global::Console.instance.TryRunCommand(line);
    EngineLoop.Run(50);
}

// Starts the mod once for the whole test run, as examples/Host does: the loader creates the plug-in on a
// GameObject (its Awake runs), the game boots (its prefabs become available), and a local player stands at the origin.
using System.IO;
using BepInEx;
using SteveTheTroll.Bootstrap;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SteveTheTroll.Tests
{
    internal static class World
    {
        static Player _player;

        internal static Player Start()
        {
            if (_player != null) return _player;
            string root = Path.Combine(Path.GetTempPath(), "stt-tests-" + System.Environment.ProcessId);
            if (Directory.Exists(root)) Directory.Delete(root, true);
            Paths.ConfigPath = Directory.CreateDirectory(Path.Combine(root, "config")).FullName;
            new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            GameStandIn.Boot();
            _player = GameStandIn.SpawnLocalPlayer(Vector3.zero);
            EngineLoop.Run(5);
            return _player;
        }

        internal static void Frames(int n) => EngineLoop.Run(n);
    }
}

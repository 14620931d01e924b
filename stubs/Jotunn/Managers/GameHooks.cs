// Small working replacement of Jotunn's start-up wiring: Harmony postfixes on ObjectDB.Awake and ZNetScene.Awake fire the managers' events, not the real library.
using System;
using HarmonyLib;

namespace Jotunn.Managers
{
    internal static class GameHooks
    {
        private static Harmony _harmony;
        private static ObjectDB _db;
        private static ZNetScene _scene;

        // True once the current game's ObjectDB and ZNetScene both exist and the vanilla moment has run for them.
        internal static bool Ready => _db != null && _db == ObjectDB.instance && _scene != null && _scene == ZNetScene.instance;

        internal static void Apply()
        {
            if (_harmony != null) return;
            _harmony = new Harmony("jotunn.standin");
            var after = new HarmonyMethod(typeof(GameHooks), nameof(AfterAwake));
            _harmony.Patch(AccessTools.Method(typeof(ObjectDB), "Awake"), postfix: after);
            _harmony.Patch(AccessTools.Method(typeof(ZNetScene), "Awake"), postfix: after);
        }

        // Runs after either Awake; the moment comes when both exist, once per pair of instances.
        private static void AfterAwake()
        {
            ObjectDB db = ObjectDB.instance;
            ZNetScene scene = ZNetScene.instance;
            if (db == null || scene == null || (db == _db && scene == _scene)) return;
            _db = db;
            _scene = scene;
            PrefabManager.FireVanillaPrefabsAvailable();
            PrefabManager.Instance.RegisterAll();
            ItemManager.Instance.RegisterAll();
            PieceManager.Instance.RegisterAll();
            ItemManager.FireItemsRegistered();
            PrefabManager.FirePrefabsRegistered();
        }

        // Calls each handler on its own, so one failing handler does not keep the others from running.
        internal static void Raise(Action handlers, string name)
        {
            if (handlers == null) return;
            foreach (Action handler in handlers.GetInvocationList())
            {
                try { handler(); }
                catch (Exception e) { Logger.LogError(name + " handler " + handler.Method.DeclaringType?.Name + "." + handler.Method.Name + " failed: " + e); }
            }
        }
    }
}

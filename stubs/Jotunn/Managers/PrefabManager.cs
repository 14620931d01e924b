// Small working replacement of Jotunn's PrefabManager (clones, creates and registers prefabs in the game's ZNetScene), not the real library.
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
    public partial class PrefabManager
    {
        private static PrefabManager _instance;
        public static PrefabManager Instance => _instance ??= new PrefabManager();

        public static event Action OnVanillaPrefabsAvailable;
        public static event Action OnPrefabsRegistered;

        static PrefabManager() => GameHooks.Apply();

        private readonly Dictionary<string, CustomPrefab> _prefabs = new Dictionary<string, CustomPrefab>();
        private GameObject _container;

        internal static void FireVanillaPrefabsAvailable() => GameHooks.Raise(OnVanillaPrefabsAvailable, nameof(OnVanillaPrefabsAvailable));
        internal static void FirePrefabsRegistered() => GameHooks.Raise(OnPrefabsRegistered, nameof(OnPrefabsRegistered));

        // The inactive holder of all templates, so their components stay asleep and they are never in the scene.
        private Transform Container
        {
            get
            {
                if (_container == null)
                {
                    _container = new GameObject("_JotunnPrefabContainer");
                    _container.SetActive(false);
                    Object.DontDestroyOnLoad(_container);
                }
                return _container.transform;
            }
        }

        // A registered custom prefab, else the game's prefab (ZNetScene, then ObjectDB items).
        public GameObject GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (_prefabs.TryGetValue(name, out CustomPrefab custom) && custom.Prefab != null) return custom.Prefab;
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (prefab == null && ObjectDB.instance != null) prefab = ObjectDB.instance.GetItemPrefab(name);
            return prefab;
        }

        internal GameObject Clone(GameObject original, string name)
        {
            GameObject copy = Object.Instantiate(original, Container, false);
            copy.name = name;
            return copy;
        }

        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject original = GetPrefab(baseName);
            if (original == null)
            {
                Logger.LogWarning("PrefabManager: cannot clone '" + baseName + "' as " + name + ": not found");
                return null;
            }
            GameObject copy = Clone(original, name);
            AddPrefab(new CustomPrefab(copy, false));
            return copy;
        }

        // An empty template with a placeholder mesh and collider, and a ZNetView when asked.
        public GameObject CreateEmptyPrefab(string name, bool addZNetView = true)
        {
            var go = new GameObject(name);
            go.transform.SetParent(Container, false);
            // The MeshFilter gets no mesh in this stub, whereas Jotunn builds the empty prefab
            // from a cube primitive.
            go.AddComponent<MeshFilter>();
            go.AddComponent<MeshRenderer>();
            go.AddComponent<BoxCollider>();
            if (addZNetView) go.AddComponent<ZNetView>();
            return go;
        }

        public bool AddPrefab(CustomPrefab customPrefab)
        {
            GameObject prefab = customPrefab?.Prefab;
            if (prefab == null) return false;
            if (_prefabs.ContainsKey(prefab.name))
            {
                Logger.LogWarning("PrefabManager: a prefab named " + prefab.name + " is already added");
                return false;
            }
            _prefabs.Add(prefab.name, customPrefab);
            if (GameHooks.Ready) RegisterToScene(prefab);
            return true;
        }

        internal void RegisterAll()
        {
            foreach (CustomPrefab custom in _prefabs.Values)
                if (custom.Prefab != null) RegisterToScene(custom.Prefab);
        }

        internal static void RegisterToScene(GameObject prefab)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) return;
            if (!scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
            scene.m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        }

        public static partial class Cache
        {
            public static T GetPrefab<T>(string name) where T : Object
            {
                GameObject prefab = Instance.GetPrefab(name);
                if (prefab == null) return null;
                // This stub finds only GameObjects and their components by prefab name, so asking
                // for a Material or Sprite gives null. Jotunn's cache searches all loaded assets
                // of type T.
                return prefab as T ?? (typeof(Component).IsAssignableFrom(typeof(T)) ? prefab.GetComponent<T>() : null);
            }
        }
    }
}

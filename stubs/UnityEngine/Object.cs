// Stand-in for Unity's Object (Unity-null semantics, Instantiate/Destroy, object registry), not the real engine.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }

    public partial class Object
    {
        private static int s_nextId;
        internal static readonly HashSet<Object> s_live = new HashSet<Object>();
        internal int m_id;
        internal bool m_destroyed;
        internal string m_name = "";

        public Object() => Register();

        internal void Register()
        {
            m_id = ++s_nextId;
            s_live.Add(this);
        }

        public string name
        {
            get => this is Component c && c.m_go is GameObject g ? g.m_name : m_name;
            set { if (this is Component c && c.m_go is GameObject g) g.m_name = value; else m_name = value ?? ""; }
        }

        public int GetInstanceID() => m_id;

        internal static bool IsNull(Object o) => o is null || o.m_destroyed;
        public static implicit operator bool(Object o) => !IsNull(o);
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && m_destroyed;
        public override int GetHashCode() => m_id;
        public override string ToString() => $"{name} ({GetType().FullName})";

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)Cloner.Clone(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Cloner.Clone(original, null, true, position, rotation);

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!IsNull(obj)) EngineLoop.ScheduleDestroy(obj, t);
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (!IsNull(obj)) Lifecycle.DestroyNow(obj);
        }
        /// <summary>
        /// Does nothing here, unlike Unity, which moves the object into a scene that is kept when a
        /// new scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            var found = s_live.OfType<T>().Where(o => !o.m_destroyed && InScene(o));
            return (sortMode == FindObjectsSortMode.InstanceID ? found.OrderBy(o => o.m_id) : found).ToArray();
        }

        internal static bool InScene(Object o) => o switch
        {
            GameObject g => g.activeInHierarchy,
            Component c => c.m_go != null && c.m_go.activeInHierarchy,
            _ => true,
        };
    }
}

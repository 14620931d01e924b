// Stand-in for Unity's player loop: EngineLoop (stand-in-only entry point), message dispatch and Time; not the real engine.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineLoop
    {
        private sealed class Invocation
        {
            public MonoBehaviour Target;
            public string Method;
            public float Due, Repeat;
        }

        internal static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        private static readonly List<Invocation> s_invokes = new List<Invocation>();
        private static readonly List<KeyValuePair<Object, float>> s_pendingDestroys = new List<KeyValuePair<Object, float>>();

        public static void Frame(float dt = 0.02f)
        {
            Time.Advance(dt);
            var snapshot = s_behaviours.OrderBy(b => Order(b.GetType())).ToArray();
            foreach (var b in snapshot)
                if (!b.m_started && Runs(b)) { b.m_started = true; Lifecycle.Send(b, "Start"); }
            // FixedUpdate is sent exactly once per Frame call here, and fixedDeltaTime is never
            // read, unlike Unity, which runs zero or more FixedUpdate steps per frame, spaced by
            // fixedDeltaTime.
            Dispatch(snapshot, "FixedUpdate");
            Dispatch(snapshot, "Update");
            RunInvokes();
            Dispatch(snapshot, "LateUpdate");
            RunDestroys(false);
        }

        public static void Run(int frames, float dt = 0.02f)
        {
            for (int i = 0; i < frames; i++) Frame(dt);
        }

        private static readonly Dictionary<Type, int> s_order = new Dictionary<Type, int>();

        private static int Order(Type t)
        {
            if (!s_order.TryGetValue(t, out int o))
                s_order[t] = o = ((DefaultExecutionOrder)Attribute.GetCustomAttribute(t, typeof(DefaultExecutionOrder)))?.order ?? 0;
            return o;
        }

        private static bool Runs(MonoBehaviour b) =>
            !b.m_destroyed && b.m_awoken && b.m_enabled && b.m_go != null && b.m_go.activeInHierarchy;

        private static void Dispatch(MonoBehaviour[] snapshot, string message)
        {
            foreach (var b in snapshot)
                if (b.m_started && Runs(b)) Lifecycle.Send(b, message);
        }

        internal static void AddInvoke(MonoBehaviour b, string method, float delay, float repeat) =>
            s_invokes.Add(new Invocation { Target = b, Method = method, Due = Time.time + delay, Repeat = repeat });

        private static void RunInvokes()
        {
            foreach (var i in s_invokes.ToArray())
            {
                if (i.Due > Time.time + 1e-4f) continue;
                if (i.Target.m_destroyed) { s_invokes.Remove(i); continue; }
                if (!i.Target.m_go.activeInHierarchy) continue;
                if (i.Repeat < 0f) s_invokes.Remove(i);
                else i.Due += Math.Max(i.Repeat, Time.deltaTime);
                Lifecycle.Send(i.Target, i.Method);
            }
        }

        internal static void ScheduleDestroy(Object o, float delay) =>
            s_pendingDestroys.Add(new KeyValuePair<Object, float>(o, Time.time + delay));

        private static void RunDestroys(bool all)
        {
            foreach (var p in s_pendingDestroys.ToArray())
            {
                if (!all && p.Value > Time.time + 1e-4f) continue;
                s_pendingDestroys.Remove(p);
                if (!p.Key.m_destroyed) Lifecycle.DestroyNow(p.Key);
            }
        }
    }

    internal static class Lifecycle
    {
        private static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();

        internal static Component Attach(GameObject go, Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_go = go;
            go.m_components.Add(c);
            if (c is MonoBehaviour mb) EngineLoop.s_behaviours.Add(mb);
            return c;
        }

        internal static void Send(MonoBehaviour b, string message)
        {
            var key = (b.GetType(), message);
            if (!s_methods.TryGetValue(key, out var m))
            {
                for (var t = b.GetType(); m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                        null, Type.EmptyTypes, null);
                s_methods[key] = m;
            }
            if (m == null) return;
            try { m.Invoke(b, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        internal static void Wake(MonoBehaviour b)
        {
            if (!b.m_awoken)
            {
                b.m_awoken = true;
                Send(b, "Awake");
            }
            if (b.m_enabled && !b.m_enabledSent && !b.m_destroyed && b.m_go.activeInHierarchy)
            {
                b.m_enabledSent = true;
                Send(b, "OnEnable");
            }
        }

        private static void Sleep(MonoBehaviour b)
        {
            if (!b.m_enabledSent) return;
            b.m_enabledSent = false;
            Send(b, "OnDisable");
        }

        internal static void EnabledChanged(MonoBehaviour b)
        {
            if (!b.m_go.activeInHierarchy || !b.m_awoken) return;
            if (b.m_enabled) Wake(b); else Sleep(b);
        }

        internal static void ActiveChanged(GameObject go, bool nowActive)
        {
            foreach (var c in go.m_components.ToArray())
                if (c is MonoBehaviour mb && !mb.m_destroyed)
                {
                    if (nowActive) Wake(mb); else Sleep(mb);
                }
            foreach (var child in go.m_transform.m_children.ToArray())
                if (child.m_go.m_active) ActiveChanged(child.m_go, nowActive);
        }

        internal static void DestroyNow(Object o)
        {
            switch (o)
            {
                case GameObject g:
                    if (g.m_destroyed) return;
                    g.m_transform.m_parent?.m_children.Remove(g.m_transform);
                    DestroyTree(g);
                    break;
                case Transform t:
                    Debug.LogError("Can't destroy Transform component of '" + t.name + "'.");
                    break;
                case Component c:
                    DestroyComponent(c);
                    c.m_go?.m_components.Remove(c);
                    break;
                default:
                    o.m_destroyed = true;
                    Object.s_live.Remove(o);
                    break;
            }
        }

        private static void DestroyTree(GameObject g)
        {
            foreach (var c in g.m_components.ToArray()) DestroyComponent(c);
            foreach (var child in g.m_transform.m_children.ToArray()) DestroyTree(child.m_go);
            g.m_destroyed = true;
            Object.s_live.Remove(g);
        }

        private static void DestroyComponent(Component c)
        {
            if (c.m_destroyed) return;
            if (c is MonoBehaviour mb)
            {
                Sleep(mb);
                if (mb.m_awoken) Send(mb, "OnDestroy");
                EngineLoop.s_behaviours.Remove(mb);
            }
            c.m_destroyed = true;
            Object.s_live.Remove(c);
        }
    }

    public static partial class Time
    {
        private static readonly Stopwatch s_clock = Stopwatch.StartNew();
        private static float s_timeScale = 1f;

        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static int frameCount { get; private set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get => s_timeScale; set => s_timeScale = Math.Max(0f, value); }
        public static float realtimeSinceStartup => (float)s_clock.Elapsed.TotalSeconds;

        internal static void Advance(float dt)
        {
            unscaledDeltaTime = dt;
            deltaTime = dt * s_timeScale;
            time += deltaTime;
            frameCount++;
        }
    }
}

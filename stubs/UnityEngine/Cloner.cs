// Stand-in for Unity's Instantiate: deep copy of a hierarchy and its serialized fields, references remapped; not the real engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace UnityEngine
{
    internal static class Cloner
    {
        private sealed class RefEq : IEqualityComparer<object>
        {
            public new bool Equals(object a, object b) => ReferenceEquals(a, b);
            public int GetHashCode(object o) => RuntimeHelpers.GetHashCode(o);
        }

        private static readonly object Skip = new object();
        private static readonly Assembly Engine = typeof(Object).Assembly;
        private static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();

        internal static Object Clone(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            if (Object.IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<object, object>(new RefEq());
            if (original is not GameObject && original is not Component)
            {
                var copy = (Object)New(original.GetType());
                map[original] = copy;
                CopyFields(original, copy, map);
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var src = original as GameObject ?? ((Component)original).m_go;
            var pairs = new List<KeyValuePair<Component, Component>>();
            var root = CopyTree(src, map, pairs);
            root.m_name = src.m_name + "(Clone)";
            var t = root.m_transform;
            if (parent != null) { t.m_parent = parent; parent.m_children.Add(t); }
            if (parent == null || worldStays)
            {
                t.position = pos ?? src.m_transform.position;
                t.rotation = rot ?? src.m_transform.rotation;
            }
            foreach (var p in pairs) CopyFields(p.Key, p.Value, map);
            if (root.activeInHierarchy) Lifecycle.ActiveChanged(root, true);
            return (Object)map[original];
        }

        private static GameObject CopyTree(GameObject src, Dictionary<object, object> map, List<KeyValuePair<Component, Component>> pairs)
        {
            var go = new GameObject(src.m_name, src.m_transform.GetType()) { m_active = src.m_active, layer = src.layer, tag = src.tag };
            map[src] = go;
            var st = src.m_transform;
            var t = go.m_transform;
            map[st] = t;
            t.m_localPosition = st.m_localPosition;
            t.m_localRotation = st.m_localRotation;
            t.m_localScale = st.m_localScale;
            pairs.Add(new KeyValuePair<Component, Component>(st, t));
            foreach (var c in src.m_components.ToArray())
            {
                if (c is Transform || c.m_destroyed) continue;
                var n = Lifecycle.Attach(go, c.GetType());
                if (c is Behaviour b) ((Behaviour)n).m_enabled = b.m_enabled;
                map[c] = n;
                pairs.Add(new KeyValuePair<Component, Component>(c, n));
            }
            foreach (var child in st.m_children.ToArray())
            {
                var cg = CopyTree(child.m_go, map, pairs);
                cg.m_transform.m_parent = t;
                t.m_children.Add(cg.m_transform);
            }
            return go;
        }

        private static object New(Type type)
        {
            if (type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
                return Activator.CreateInstance(type, true);
            var o = FormatterServices.GetUninitializedObject(type);
            (o as Object)?.Register();
            return o;
        }

        private static FieldInfo[] Fields(Type type)
        {
            if (s_fields.TryGetValue(type, out var list)) return list;
            var all = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(object) && t != typeof(Object) && t != typeof(Component)
                 && t != typeof(Behaviour) && t != typeof(MonoBehaviour) && t != typeof(Transform); t = t.BaseType)
            {
                bool engine = t.Assembly == Engine;
                foreach (var f in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (f.IsNotSerialized || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    // For types outside the engine assembly, any public or [SerializeField] field
                    // that is not readonly is copied, without the [Serializable] attribute Unity
                    // requires on nested plain classes.
                    if (engine || (!f.IsInitOnly && (f.IsPublic || f.IsDefined(typeof(SerializeField), true)))) all.Add(f);
                }
            }
            return s_fields[type] = all.ToArray();
        }

        private static void CopyFields(object src, object dst, Dictionary<object, object> map)
        {
            foreach (var f in Fields(src.GetType()))
            {
                var v = Copy(f.GetValue(src), map);
                if (!ReferenceEquals(v, Skip)) f.SetValue(dst, v);
            }
        }

        private static bool IsFramework(Type t) => t.Assembly == typeof(object).Assembly || t.Namespace?.StartsWith("System") == true;

        private static object Copy(object v, Dictionary<object, object> map)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            var type = v.GetType();
            if (type.IsPrimitive || type.IsEnum || v is string || v is decimal) return v;
            if (map.TryGetValue(v, out var seen)) return seen;
            if (v is Array a)
            {
                var na = Array.CreateInstance(type.GetElementType(), a.Length);
                map[v] = na;
                for (int i = 0; i < a.Length; i++) na.SetValue(Element(a.GetValue(i), map), i);
                return na;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var nl = (IList)Activator.CreateInstance(type);
                map[v] = nl;
                foreach (var e in (IList)v) nl.Add(Element(e, map));
                return nl;
            }
            if (v is Delegate) return Skip;
            if (IsFramework(type))
            {
                if (type.IsValueType) return v;
                // Framework dictionaries are copied entry by entry, with keys and values kept as
                // they are, although Unity does not serialize dictionaries and so its Instantiate
                // does not copy them.
                if (v is IDictionary d)
                {
                    var nd = (IDictionary)Activator.CreateInstance(type);
                    foreach (DictionaryEntry e in d) nd[e.Key] = e.Value;
                    return map[v] = nd;
                }
                if (v is IEnumerable && type.IsGenericType)
                    try { return map[v] = Activator.CreateInstance(type, v); } catch (Exception) { }
                return Skip;
            }
            if (type.IsValueType && type.Assembly == Engine) return v;
            var n = type.IsValueType ? v : New(type);
            // Each copied plain object is kept in the map, so shared references and cycles end up
            // pointing at one copy, whereas Unity serializes such objects inline and gives each
            // reference its own copy.
            map[v] = n;
            CopyFields(v, n, map);
            return n;
        }

        private static object Element(object e, Dictionary<object, object> map)
        {
            var c = Copy(e, map);
            return ReferenceEquals(c, Skip) ? e : c;
        }
    }
}

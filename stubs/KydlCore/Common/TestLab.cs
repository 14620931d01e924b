// Small working replacement of KydlCore's test lab (hook attribute, hook runner, in-game test runner), not the real library.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace KydlCore.Common
{
    [AttributeUsage(AttributeTargets.Method)]
    public partial class TestHookAttribute : Attribute
    {
        public TestHookAttribute(string name) { Name = name; }
        public string Name { get; }
    }

    public static partial class TestLabSupport
    {
        const BindingFlags Statics = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        // Runs the parameterless static string checks Startup_* (and World_* when world is true) in declaration order.
        public static string RunInGameTests(Type tests, bool world)
        {
            var lines = new List<string>();
            int pass = 0, fail = 0, skip = 0;
            var checks = tests.GetMethods(Statics)
                .Where(m => m.ReturnType == typeof(string) && m.GetParameters().Length == 0
                            && (m.Name.StartsWith("Startup_") || world && m.Name.StartsWith("World_")))
                .OrderBy(m => m.MetadataToken);
            foreach (MethodInfo m in checks)
            {
                string line;
                try { line = (string)m.Invoke(null, null) ?? "FAIL: no answer"; }
                catch (TargetInvocationException e) { line = "FAIL: " + (e.InnerException ?? e).GetType().Name + ": " + (e.InnerException ?? e).Message; }
                if (line.StartsWith("PASS")) pass++;
                else if (line.StartsWith("SKIP")) skip++;
                else fail++;
                lines.Add(m.Name + ": " + line);
                (line.StartsWith("PASS") || line.StartsWith("SKIP") ? (Action<string>)ModLog.Info : ModLog.Warn)("InGameTests: " + m.Name + ": " + line);
            }
            string summary = tests.Name + ": " + lines.Count + " check(s), " + pass + " pass, " + fail + " fail, " + skip + " skip";
            ModLog.Info(summary);
            lines.Add(summary);
            return string.Join("\n", lines.ToArray());
        }
    }

    // The outside test runner's part: calls a [TestHook] method by name from a line "stt.x arg arg".
    public static partial class TestLab
    {
        static Dictionary<string, MethodInfo> _hooks;
        static int _scanned;
        static readonly Dictionary<string, GameObject> Handles = new();

        // Every [TestHook] method of the assemblies that use this library, scanned again when more assemblies are loaded.
        static Dictionary<string, MethodInfo> Hooks
        {
            get
            {
                Assembly[] all = AppDomain.CurrentDomain.GetAssemblies();
                if (_hooks != null && _scanned == all.Length) return _hooks;
                var found = new Dictionary<string, MethodInfo>();
                string me = typeof(TestLab).Assembly.GetName().Name;
                foreach (Assembly a in all.Where(a => !a.IsDynamic && a.GetReferencedAssemblies().Any(r => r.Name == me)))
                {
                    Type[] types;
                    try { types = a.GetTypes(); }
                    catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                    foreach (Type t in types)
                    foreach (MethodInfo m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var hook = m.GetCustomAttribute<TestHookAttribute>();
                        if (hook != null && !string.IsNullOrEmpty(hook.Name) && !found.ContainsKey(hook.Name)) found[hook.Name] = m;
                    }
                }
                _scanned = all.Length;
                ModLog.Verbose("TestLab: " + found.Count + " hook(s) found");
                return _hooks = found;
            }
        }

        // True when the first word of the line names a hook.
        public static bool IsHook(string line)
        {
            string[] words = Words(line);
            return words.Length > 0 && Hooks.ContainsKey(words[0]);
        }

        // Runs the hook the line names and answers as text.
        public static string Call(string line)
        {
            string[] words = Words(line);
            if (words.Length == 0) return "ERROR: empty line";
            if (!Hooks.TryGetValue(words[0], out MethodInfo m)) return "ERROR: unknown hook '" + words[0] + "'";
            ParameterInfo[] ps = m.GetParameters();
            if (words.Length - 1 > ps.Length) return "ERROR: " + words[0] + " takes " + ps.Length + " argument(s), got " + (words.Length - 1);
            var args = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++)
            {
                try { args[i] = i + 1 < words.Length ? Convert(words[i + 1], ps[i].ParameterType) : Missing(ps[i]); }
                catch (Exception e) { return "ERROR: " + words[0] + " argument " + ps[i].Name + " '" + (i + 1 < words.Length ? words[i + 1] : "") + "': " + e.Message; }
            }
            object result;
            try { result = m.Invoke(null, args); }
            catch (TargetInvocationException e) { return "FAIL: " + (e.InnerException ?? e).Message; }
            return Text(result);
        }

        static string[] Words(string line) => (line ?? "").Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);

        static object Missing(ParameterInfo p) => p.HasDefaultValue ? p.DefaultValue : throw new ArgumentException("required, not given");

        static object Convert(string word, Type type)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            if (type == typeof(string)) return word;
            if (type == typeof(float)) return float.Parse(word, NumberStyles.Float, inv);
            if (type == typeof(int)) return int.Parse(word, NumberStyles.Integer, inv);
            if (type == typeof(bool))
            {
                switch (word.ToLowerInvariant())
                {
                    case "true": case "on": case "1": case "yes": return true;
                    case "false": case "off": case "0": case "no": return false;
                }
                throw new FormatException("not a bool (true/false, on/off, 1/0)");
            }
            if (type == typeof(GameObject))
            {
                if (word == "null") return null;
                // A destroyed object is handed on as it is: the hook sees it as gone.
                if (Handles.TryGetValue(word, out GameObject go)) return go;
                throw new ArgumentException("no object under that name (returned objects are kept by name)");
            }
            if (type.IsEnum) return Enum.Parse(type, word, true);
            return System.Convert.ChangeType(word, type, inv);
        }

        static string Text(object result)
        {
            switch (result)
            {
                case null: return "null";
                case GameObject go: return go == null ? "null" : Handle(go);
                case float f: return f.ToString("R", CultureInfo.InvariantCulture);
                case double d: return d.ToString("R", CultureInfo.InvariantCulture);
                case bool b: return b ? "true" : "false";
                case IFormattable x: return x.ToString(null, CultureInfo.InvariantCulture);
                default: return result.ToString();
            }
        }

        // Keeps a returned object under its name (made unique when another live object holds that name).
        static string Handle(GameObject go)
        {
            foreach (var kv in Handles)
                if (kv.Value == go) return kv.Key;
            string name = go.name, key = name;
            for (int i = 2; Handles.TryGetValue(key, out GameObject other) && other != null; i++) key = name + "#" + i;
            Handles[key] = go;
            return key;
        }
    }
}

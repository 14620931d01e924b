// Small working replacement of KydlCore's Loc (texts by key), not the real library.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace KydlCore.Common
{
    public static partial class Loc
    {
        static readonly Dictionary<string, string> English = new();

        // Adds (or replaces) the English texts by key; returns how many are known now.
        public static int Register(IDictionary<string, string> english)
        {
            if (english != null)
                foreach (var kv in english) English[kv.Key] = kv.Value;
            return English.Count;
        }

        // The text for the key with {0}, {1}.. filled in; an unknown key comes back as the key itself.
        public static string T(string key, params object[] args)
        {
            if (key == null) return "";
            string text = English.TryGetValue(key, out string t) ? t : key;
            if (args == null || args.Length == 0) return text;
            try { return string.Format(CultureInfo.InvariantCulture, text, args); }
            catch (FormatException) { return text + " (" + string.Join(", ", Array.ConvertAll(args, a => a == null ? "" : a.ToString())) + ")"; }
        }

        // The game's localization token for a key.
        public static string Token(string key) => "$" + key;
    }
}

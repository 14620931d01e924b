using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using KydlCore.Common;

namespace SteveTheTroll.Features.Hubs.Infrastructure
{
    /// <summary>
    /// Sign text fonts. Maps font names to TMP assets; any TMP_FontAsset loaded by something else (another mod's
    /// bundle, the game itself) is pickable without shipping it. Fonts are referenced by name inside style
    /// blobs, so a blob naming a font this client does not have falls back to the default font. The found set
    /// is refreshed once before a lookup fails.
    /// </summary>
    internal static class SignFonts
    {
        /// <summary>
        /// Keyed by asset name, so only the first asset found under a given name is kept; later
        /// duplicates are skipped.
        /// </summary>
        static readonly Dictionary<string, TMP_FontAsset> ByName = new Dictionary<string, TMP_FontAsset>();
        static readonly List<string> Names = new List<string>();

        internal static IList<string> All()
        {
            // An empty list triggers a rescan on every call, so a client with no TMP fonts rescans
            // each time.
            if (Names.Count == 0) Refresh();
            return Names;
        }

        internal static int Refresh()
        {
            // Both collections are rebuilt from scratch, so fonts that have been unloaded drop out
            // and the name list never holds stale entries.
            ByName.Clear(); Names.Clear();
            var found = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
            for (int i = 0; i < found.Length; i++)
            {
                var f = found[i];
                // Null, unnamed and duplicate assets are skipped so that Names and ByName always
                // hold the same set of keys.
                if (f == null || string.IsNullOrEmpty(f.name) || ByName.ContainsKey(f.name)) continue;
                ByName[f.name] = f; Names.Add(f.name);
            }
            // The sort ignores case, so a picker shows "arial" and "Arial" next to each other.
            Names.Sort(System.StringComparer.OrdinalIgnoreCase);
            ModLog.Verbose("SignFonts: " + Names.Count + " TextMeshPro font(s) loaded");
            return Names.Count;
        }

        static string _emoji;
        static bool _emojiChecked;

        /// <summary>
        /// The name of a NotoEmoji font, if one is loaded, or null. The first one found is registered with the
        /// MaterialReferenceManager so text can reach it. Looked up lazily, once.
        /// </summary>
        internal static string EmojiFont
        {
            get
            {
                // Set before the search, so a miss is cached as null and is not retried for the
                // session, even if an emoji font loads later.
                if (_emojiChecked) return _emoji;
                _emojiChecked = true;
                if (Names.Count == 0) Refresh();
                // Candidates are tried in order, so Regular wins over Light when both are loaded.
                string[] candidates = { "NotoEmoji-Regular SDF", "NotoEmoji-Light SDF" };
                for (int i = 0; i < candidates.Length; i++)
                {
                    TMP_FontAsset f;
                    if (!ByName.TryGetValue(candidates[i], out f) || f == null) continue;
                    MaterialReferenceManager.AddFontAsset(f);
                    _emoji = candidates[i];
                    break;
                }
                return _emoji;
            }
        }

        /// <summary>
        /// Applies the style's font (falling back to the given default when the font is missing), sets a fixed size,
        /// forces one line, and sets the face and text colour to white. Returns a short description of what was applied.
        /// </summary>
        internal static string Apply(TMP_Text text, SteveTheTroll.Ui.SignStyle style, TMP_FontAsset defFont, float size)
        {
            if (text == null) return "no text object";
            TMP_FontAsset f = null;
            if (!string.IsNullOrEmpty(style.Font))
            {
                // A miss rescans once, in case the font was loaded after the last scan; if it is
                // still missing, f stays null and the default font is used.
                if (!ByName.TryGetValue(style.Font, out f) || f == null) { Refresh(); ByName.TryGetValue(style.Font, out f); }
            }
            text.font = f != null ? f : defFont;
            text.enableAutoSizing = false;
            text.fontSize = size;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Overflow;
            // The face colour is set on the material, not just the vertex colour, because a
            // material face tint would otherwise still multiply the white text.
            Material m = text.fontMaterial;
            if (m != null && m.HasProperty(ShaderUtilities.ID_FaceColor)) m.SetColor(ShaderUtilities.ID_FaceColor, Color.white);
            text.color = Color.white;
            return "font " + (f != null ? f.name : "default") + ", size " + size.ToString("0") + ", one line";
        }
    }
}

// Stand-in for TextMeshPro's text components, font assets and helpers (text settings as data, no mesh, no layout), not the real TMPro.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { Top = 258 }
    public enum TextWrappingModes { NoWrap, Normal }
    public enum TextOverflowModes { Overflow }

    public partial class TMP_FontAsset : ScriptableObject { }

    public abstract partial class TMP_Text : Graphic
    {
        public string text = "";
        public TMP_FontAsset font;
        public Material fontMaterial;
        public float fontSize = 36f;
        public bool enableAutoSizing;
        public bool richText = true;
        public TextAlignmentOptions alignment;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode;
        // Set by whoever measures; no text layout runs here.
        public float preferredWidth;

        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) { }
    }

    public partial class TextMeshProUGUI : TMP_Text { }

    public static partial class MaterialReferenceManager
    {
        internal static readonly List<TMP_FontAsset> s_fonts = new List<TMP_FontAsset>();

        public static void AddFontAsset(TMP_FontAsset fontAsset)
        {
            if (!s_fonts.Contains(fontAsset)) s_fonts.Add(fontAsset);
        }
    }

    public static partial class ShaderUtilities
    {
        public static int ID_FaceColor = Shader.PropertyToID("_FaceColor");
    }
}

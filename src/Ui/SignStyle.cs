using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SteveTheTroll.Ui
{
  /// <summary>
  /// A sign's full look, independent of the UI layer: font, bold/italic/underline/strike,
  /// upper case, left/centre/right, letter spacing, colour, and a colour per LETTER (so a name
  /// can be painted, rainbowed or graded letter by letter). A font of "" means the game's own
  /// default font.
  ///
  /// Serialised as one short string:
  ///   v1|font=..|b=0|i=0|u=0|s=0|up=0|al=c|col=#FFFFFF|sp=0|lc=0:#FF0000,3:#00FF00
  /// Values are percent-escaped, so any font name survives the '|' separators.
  /// </summary>
  internal sealed class SignStyle
  {
    internal const int Version = 1;
    /// <summary>
    /// Per-letter colours, index = position in the string (0-based, grapheme-based - emojis and
    /// combining characters count as one letter).
    /// </summary>
    internal readonly SortedDictionary<int, string> Letters = new SortedDictionary<int, string>();
    internal bool Bold;
    /// <summary>Letter spacing in percent of an em: 0 = normal, 25 = +25 %, -10 = tighter.</summary>
    internal float Spacing;
    internal bool Italic;
    internal bool Strike;
    internal bool Underline;
    internal bool Upper;
    internal char Align = 'c';
    internal string Color = "#FFFFFF";
    /// <summary>The sign text's font, or "" = the game's own font.</summary>
    internal string Font = "";

    internal SignStyle Clone()
    {
      var c = new SignStyle
      {
        Font = Font, Bold = Bold, Italic = Italic, Underline = Underline, Strike = Strike,
        Upper = Upper, Align = Align, Color = Color, Spacing = Spacing
      };
      foreach (var kv in Letters) c.Letters[kv.Key] = kv.Value;
      return c;
    }

    /// <summary>Flatten to the wire string; every value is percent-escaped.</summary>
    internal string Serialize()
    {
      var sb = new StringBuilder("v" + Version);
      Add(sb, "font", Font);
      Add(sb, "b", Bold ? "1" : "0");
      Add(sb, "i", Italic ? "1" : "0");
      Add(sb, "u", Underline ? "1" : "0");
      Add(sb, "s", Strike ? "1" : "0");
      Add(sb, "up", Upper ? "1" : "0");
      Add(sb, "al", Align.ToString());
      Add(sb, "col", Color);
      Add(sb, "sp", Spacing.ToString("0.###", CultureInfo.InvariantCulture));
      var lc = new StringBuilder();
      foreach (var kv in Letters)
      {
        if (lc.Length > 0) lc.Append(',');
        lc.Append(kv.Key).Append(':').Append(kv.Value);
      }
      Add(sb, "lc", lc.ToString());
      return sb.ToString();
    }

    private static void Add(StringBuilder sb, string key, string value)
    {
      sb.Append('|').Append(key).Append('=').Append(Uri.EscapeDataString(value ?? ""));
    }

    /// <summary>
    /// Parse a wire string. Unknown keys are ignored (forward compatible with older/newer mod
    /// versions), bad colours are dropped. <paramref name="problems"/> collects why.
    /// </summary>
    internal static SignStyle Parse(string text, List<string> problems = null)
    {
      var s = new SignStyle();
      if (string.IsNullOrEmpty(text)) return s;
      string[] parts = text.Split('|');
      // Only the leading "v" is checked; the version number after it is not read.
      if (!parts[0].StartsWith("v")) { problems?.Add("no version tag"); return s; }
      for (int p = 1; p < parts.Length; p++)
      {
        int eq = parts[p].IndexOf('=');
        // A part with no '=' or an empty key is skipped rather than ending the parse.
        if (eq <= 0) { problems?.Add("bad part '" + parts[p] + "'"); continue; }
        string key = parts[p].Substring(0, eq);
        string val;
        // Escapes are undone per value, after the split on '|', so an escaped '|' in a font name
        // does not split a part.
        try { val = Uri.UnescapeDataString(parts[p].Substring(eq + 1)); }
        catch (UriFormatException) { problems?.Add("bad escape in '" + key + "'"); continue; }
        switch (key)
        {
          // "size" is accepted and ignored, so it is not reported as an unknown key.
          case "size": break;
          case "font": s.Font = val; break;
          case "b": s.Bold = val == "1"; break;
          case "i": s.Italic = val == "1"; break;
          case "u": s.Underline = val == "1"; break;
          case "s": s.Strike = val == "1"; break;
          case "up": s.Upper = val == "1"; break;
          // Any value other than "l" or "r" becomes centre, including "" or "left".
          case "al": s.Align = val == "l" || val == "r" ? val[0] : 'c'; break;
          case "col":
            string c = Hex(val);
            if (c != null) s.Color = c;
            else problems?.Add("bad colour '" + val + "'");
            break;
          case "sp": s.Spacing = Num(val, 0f, problems, key); break;
          case "lc": ReadLetters(s, val, problems); break;
          default:
            problems?.Add("unknown key '" + key + "'");
            break;
        }
      }
      s.Clamp();
      return s;
    }

    private static void ReadLetters(SignStyle s, string val, List<string> problems)
    {
      if (val.Length == 0) return;
      foreach (string e in val.Split(','))
      {
        int c2 = e.IndexOf(':');
        int idx;
        string hex = c2 > 0 ? Hex(e.Substring(c2 + 1)) : null;
        // An entry is stored only when it has a non-negative integer index before ':' and a valid
        // colour after it; a bad entry is reported and the rest still load.
        if (c2 <= 0 || !int.TryParse(e.Substring(0, c2), NumberStyles.Integer, CultureInfo.InvariantCulture, out idx) || idx < 0 || hex == null)
          problems?.Add("bad letter colour '" + e + "'");
        else s.Letters[idx] = hex;
      }
    }

    private static float Num(string v, float fallback, List<string> problems, string key)
    {
      float n;
      // A comma is read as a decimal point, so "2,5" and "2.5" both give 2.5.
      if (float.TryParse(v.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out n)) return n;
      problems?.Add("bad number for '" + key + "': '" + v + "'");
      return fallback;
    }

    /// <summary>"#RRGGBB"/"#RGB" (case insensitive) -> canonical "#RRGGBB", or null.</summary>
    internal static string Hex(string v)
    {
      if (v == null) return null;
      v = v.Trim().TrimStart('#');
      // "#abc" becomes "#AABBCC", each digit doubled.
      if (v.Length == 3) v = new string(new[] { v[0], v[0], v[1], v[1], v[2], v[2] });
      if (v.Length != 6) return null;
      foreach (char c in v) if (!Uri.IsHexDigit(c)) return null;
      return "#" + v.ToUpperInvariant();
    }

    internal void Clamp()
    {
      Spacing = Math.Max(-20f, Math.Min(50f, Spacing));
      if (Align != 'l' && Align != 'r') Align = 'c';
      // An invalid colour falls back to white rather than staying unusable in the rich text.
      Color = Hex(Color) ?? "#FFFFFF";
      if (Font == null) Font = "";
    }

    /// <summary>Name split into letters: one entry per GRAPHEME (emojis, diacritics).</summary>
    internal static List<string> SplitLetters(string name)
    {
      var list = new List<string>();
      if (string.IsNullOrEmpty(name)) return list;
      var e = StringInfo.GetTextElementEnumerator(name);
      while (e.MoveNext()) list.Add((string)e.Current);
      return list;
    }

    /// <summary>
    /// Gradient from one colour to another over letters [first..last] (inclusive). Returns how
    /// many letters were set.
    /// </summary>
    internal int Gradient(int first, int last, string from, string to)
    {
      string a = Hex(from), b = Hex(to);
      if (a == null || b == null || first < 0 || last < first) return 0;
      for (int i = first; i <= last; i++)
      {
        // t runs from 0 to 1 across the range; with first 2 and last 6, letter 4 gets t = 0.5. A
        // single letter gets the start colour.
        float t = last == first ? 0f : (float)(i - first) / (last - first);
        Letters[i] = Mix(a, b, t);
      }
      return last - first + 1;
    }

    private static int Channel(string hex, int k)
    {
      return Convert.ToInt32(hex.Substring(1 + k * 2, 2), 16);
    }

    private static string Mix(string a, string b, float t)
    {
      var sb = new StringBuilder("#");
      for (int k = 0; k < 3; k++)
        sb.Append(((int)Math.Round(Channel(a, k) + (Channel(b, k) - Channel(a, k)) * t)).ToString("X2"));
      return sb.ToString();
    }

    /// <summary>True for emoji graphemes (>= U+1F000, variation selector, or symbols from U+2190).</summary>
    internal static bool IsEmoji(string letter)
    {
      // A surrogate pair is read as one code point so characters above U+FFFF can be checked.
      int c = string.IsNullOrEmpty(letter) ? 0 : char.IsSurrogatePair(letter, 0) ? char.ConvertToUtf32(letter, 0) : letter[0];
      return c > 0 && (c >= 0x1F000 || letter.IndexOf('\uFE0F') >= 0 || (c >= 0x2190 && CharUnicodeInfo.GetUnicodeCategory(letter, 0) == UnicodeCategory.OtherSymbol));
    }

    /// <summary>
    /// TMP rich text for the style and name. When <paramref name="emojiFont"/> is set, every
    /// emoji letter is wrapped in <c>&lt;font=<paramref name="emojiFont"/>&gt;</c> so it renders
    /// with that font while the sign's own font keeps every other letter.
    /// </summary>
    internal string Render(string name) { return Render(name, null); }

    internal string Render(string name, string emojiFont)
    {
      var sb = new StringBuilder();
      sb.Append("<align=").Append(Align == 'l' ? "left" : Align == 'r' ? "right" : "center").Append('>');
      // Spacing is in percent of an em, so 25 becomes "0.25em".
      if (Spacing != 0f) sb.Append("<cspace=").Append((Spacing / 100f).ToString("0.###", CultureInfo.InvariantCulture)).Append("em>");
      if (Bold) sb.Append("<b>");
      if (Italic) sb.Append("<i>");
      if (Underline) sb.Append("<u>");
      if (Strike) sb.Append("<s>");
      if (Upper) sb.Append("<uppercase>");
      sb.Append("<color=").Append(Color).Append('>');
      var letters = SplitLetters(name);
      for (int i = 0; i < letters.Count; i++)
      {
        // Escaping is done on the raw letter, and the emoji test uses the raw letter too, not the
        // escaped one.
        string l = Safe(letters[i]);
        if (!string.IsNullOrEmpty(emojiFont) && IsEmoji(letters[i]))
          l = "<font=\"" + emojiFont + "\">" + l + "</font>";
        string own;
        // A letter colour equal to the text colour gets no tag of its own, which keeps the string
        // short.
        if (Letters.TryGetValue(i, out own) && own != Color)
          sb.Append("<color=").Append(own).Append('>').Append(l).Append("</color>");
        else sb.Append(l);
      }
      sb.Append("</color>");
      return sb.ToString();
    }

    /// <summary>
    /// Rich text for the in-window preview: the same styling without alignment and spacing;
    /// upper case is applied to the text itself and '&lt;'/'&gt;' become look-alike quotes.
    /// </summary>
    internal string RenderForUi(string name)
    {
      var sb = new StringBuilder();
      if (Bold) sb.Append("<b>");
      if (Italic) sb.Append("<i>");
      if (Underline) sb.Append("<u>");
      if (Strike) sb.Append("<s>");
      sb.Append("<color=").Append(Color).Append('>');
      // Upper case is applied before splitting, so letter indexes follow the upper-cased text.
      var letters = SplitLetters(Upper ? (name ?? "").ToUpperInvariant() : name);
      for (int i = 0; i < letters.Count; i++)
      {
        // Look-alike quotes replace angle brackets so the UI label does not read them as tags.
        string l = letters[i] == "<" ? "‹" : letters[i] == ">" ? "›" : letters[i];
        string own;
        if (Letters.TryGetValue(i, out own) && own != Color) sb.Append("<color=").Append(own).Append('>').Append(l).Append("</color>");
        else sb.Append(l);
      }
      sb.Append("</color>");
      if (Strike) sb.Append("</s>");
      if (Underline) sb.Append("</u>");
      if (Italic) sb.Append("</i>");
      if (Bold) sb.Append("</b>");
      return sb.ToString();
    }

    /// <summary>Keeps '&lt;' and '&gt;' from being read as the start or end of a tag.</summary>
    private static string Safe(string letter)
    {
      if (letter == "<") return "<noparse><</noparse>";
      if (letter == ">") return "<noparse>></noparse>";
      return letter;
    }

    public override string ToString() { return Serialize(); }
  }
}

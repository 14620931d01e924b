/*
 * Builds a UI Toolkit editor for a sign's name and style and sends every edit to the host for
 * preview. The constructor copies the given style, creates the window and calls Build, which fills
 * the scroll content with controls. Their callbacks change Name or Style and then call Changed,
 * which clamps the style and hands both to the host. The per-letter tools share the _selected
 * index set and _letterColour. RebuildLetters redraws only the letter chips, while adding an
 * emoji, loading the preferred style or resetting runs Build again so that every control shows the
 * new values.
 */
using System;
using System.Collections.Generic;
using KydlCore.Ui;
using UnityEngine;
using UnityEngine.UIElements;

namespace SteveTheTroll.Ui
{
  /// <summary>
  /// Window built with KydlCore.Ui.UiKit: a sign's full look on one screen - editable name
  /// (with an emoji picker), font, bold/italic/underline/strike/upper case, alignment, letter
  /// spacing, colour, per-letter colour (click letters to select, paint / rainbow / gradient), and
  /// a preferred style. Everything drawn here comes from KydlCore.Ui.UiControls.
  ///
  /// Every change is shown through the host's Preview; Save writes name and style through the
  /// host, Cancel and X only ask the host to close. The host supplies the fonts, the texts and
  /// the writes.
  /// </summary>
  internal sealed class SignMenuView
  {
    /// <summary>
    /// Grapheme indexes, as counted by SignStyle.SplitLetters, of the letter chips the user
    /// clicked. The set outlives Build, and RebuildLetters drops any index past the end of the
    /// current name.
    /// </summary>
    private readonly HashSet<int> _selected = new HashSet<int>();
    private VisualElement _letters;
    /// <summary>
    /// Colour used by Paint and as the end colour of Gradient. Only the letter colour picker
    /// changes it, and Build does not reset it, so it carries over when the form is rebuilt.
    /// </summary>
    private string _letterColour = "#FF0000";
    private Label _status;

    internal SignMenuView(ISignMenuHost host, string name, SignStyle style)
    {
      _host = host;
      Name = name ?? "";
      // The clone means edits here do not change the caller's instance until Save hands the style
      // back. A null style starts from the defaults.
      Style = style != null ? style.Clone() : new SignStyle();

      UiScroll scroll;
      // The window's close button only reports "X" to the host; nothing here hides or removes the
      // window.
      Window = UiKit.Window(host.T("stevethetroll_sign_title"), host.T("stevethetroll_sign_esc_close"),
                            delegate { _host.Close("X"); }, out scroll);
      _content = scroll.Content;
      // Build must run after _host, Name, Style and _content are set, because every control reads
      // them.
      Build();
      UiLog.Verbose("SignMenuView: built for '" + Name + "' (" + _host.Fonts.Count + " font(s), style " + Style + ")");
    }

    internal string Name { get; private set; }
    internal SignStyle Style { get; private set; }

    private readonly VisualElement _content;
    private readonly ISignMenuHost _host;
    internal readonly VisualElement Window;

    /// Clamp the style, show it through the host's preview and log the change.
    private void Changed(string what)
    {
      // Clamp keeps spacing within -20..50, alignment within l/c/r and the colour as "#RRGGBB"
      // before the preview sees it. For example, "#abc" becomes "#AABBCC", and an unreadable
      // colour becomes "#FFFFFF".
      Style.Clamp();
      _host.Preview(Name, Style);
      UiLog.Verbose("SignMenuView: " + what + " -> '" + Name + "' " + Style);
    }

    private void Status(string text)
    {
      if (_status != null) _status.text = text;
      UiLog.Verbose("SignMenuView: " + text);
    }

    private static readonly string[] Emoji =
      { "🐟", "💧", "🌊", "🔥", "⚓", "⭐", "❤", "☠", "🍺", "🌿", "❄", "⚔" };

    private void Build()
    {
      // Build can run more than once, so the old controls are removed first. _letters and _status
      // are replaced by new elements further down.
      _content.Clear();

      _content.Add(UiControls.Heading(_host.T("stevethetroll_sign_name")));
      // The field is given twice the host's MaxLetters. Typed text is not counted against
      // MaxLetters here; only AddEmoji checks the grapheme count.
      _content.Add(UiControls.TextField(Name, _host.MaxLetters * 2, delegate(string v)
      {
        Name = v;
        // Only the chips are rebuilt here, not the whole form, so the text field being typed in
        // stays in place.
        RebuildLetters();
        Changed("name");
      }));

      var emojiRow = new VisualElement();
      emojiRow.style.flexDirection = FlexDirection.Row;
      emojiRow.style.flexWrap = Wrap.Wrap;
      emojiRow.style.flexShrink = 0f;
      foreach (string em in Emoji)
      {
        // A per-iteration copy, so each button's delegate captures its own emoji.
        string e = em;
        emojiRow.Add(UiControls.Button(e, delegate { AddEmoji(e); }));
      }
      _content.Add(UiControls.Row(_host.T("stevethetroll_sign_emoji"), emojiRow));
      _content.Add(UiControls.Note(_host.T("stevethetroll_sign_emoji_note")));

      _content.Add(UiControls.Heading(_host.T("stevethetroll_sign_text")));
      // The empty entry stands for the game's default font. The display delegate shows a
      // translated label for it instead of a blank.
      var fontOptions = new List<string> { "" };
      fontOptions.AddRange(_host.Fonts);   // "" is always the default font
      _content.Add(UiControls.Row(_host.T("stevethetroll_sign_font"), UiControls.Dropdown(fontOptions, Style.Font,
        delegate(string f) { return f.Length == 0 ? _host.T("stevethetroll_sign_font_default") : f; },
        delegate(string f) { Style.Font = f; Changed("font"); })));
      _content.Add(UiControls.Row(_host.T("stevethetroll_sign_style"), UiControls.Line(
        UiControls.Toggle(_host.T("stevethetroll_sign_bold"), Style.Bold, delegate(bool on) { Style.Bold = on; Changed("bold"); }),
        UiControls.Toggle(_host.T("stevethetroll_sign_italic"), Style.Italic, delegate(bool on) { Style.Italic = on; Changed("italic"); }),
        UiControls.Toggle(_host.T("stevethetroll_sign_underline"), Style.Underline, delegate(bool on) { Style.Underline = on; Changed("underline"); }),
        UiControls.Toggle(_host.T("stevethetroll_sign_strike"), Style.Strike, delegate(bool on) { Style.Strike = on; Changed("strike"); }),
        UiControls.Toggle(_host.T("stevethetroll_sign_upper"), Style.Upper, delegate(bool on) { Style.Upper = on; Changed("upper case"); }))));
      // Alignment is stored as one char. The options are one-letter codes, a[0] turns a pick back
      // into that char, and AlignName supplies the visible label.
      var alignOptions = new List<string> { "l", "c", "r" };
      _content.Add(UiControls.Row(_host.T("stevethetroll_sign_align"), UiControls.Dropdown(alignOptions, Style.Align.ToString(),
        AlignName, delegate(string a) { Style.Align = a[0]; Changed("align"); })));
      // The slider's range matches Clamp's -20..50 percent limits, so a slider value is never
      // changed by Clamp.
      _content.Add(UiControls.Row(_host.T("stevethetroll_sign_spacing"), UiControls.Slider(-20f, 50f, Style.Spacing, "0",
        delegate(float v) { Style.Spacing = v; Changed("spacing"); })));

      _content.Add(UiControls.Heading(_host.T("stevethetroll_sign_colour")));
      Action<string> basePick;
      // BaseColour runs on every pick from this picker.
      _content.Add(UiControls.ColorPicker(Style.Color, BaseColour, out basePick));

      _content.Add(UiControls.Heading(_host.T("stevethetroll_sign_letters")));
      _content.Add(UiControls.Note(_host.T("stevethetroll_sign_letters_note")));
      _letters = new VisualElement();
      _letters.style.flexDirection = FlexDirection.Row;
      _letters.style.flexWrap = Wrap.Wrap;
      _letters.style.flexShrink = 0f;
      _content.Add(_letters);
      // First fill of the chips. It has to come after _letters is created, because RebuildLetters
      // does nothing while _letters is null.
      RebuildLetters();
      _content.Add(UiControls.Line(
        UiControls.Button(_host.T("stevethetroll_sign_all"), SelectAll),
        UiControls.Button(_host.T("stevethetroll_sign_none"), delegate { _selected.Clear(); RebuildLetters(); }),
        UiControls.Button(_host.T("stevethetroll_sign_paint"), Paint),
        UiControls.Button(_host.T("stevethetroll_sign_rainbow"), Rainbow),
        UiControls.Button(_host.T("stevethetroll_sign_gradient"), Gradient),
        UiControls.Button(_host.T("stevethetroll_sign_clear"), ClearLetters)));
      Action<string> letterPick;
      _content.Add(UiControls.ColorPicker(_letterColour, LetterColour, out letterPick));

      _content.Add(UiControls.Heading(_host.T("stevethetroll_sign_pref")));
      _content.Add(UiControls.Line(
        UiControls.Button(_host.T("stevethetroll_sign_pref_save"),
          delegate { int files = _host.SavePreferred(Style); Status(_host.T(files > 0 ? "stevethetroll_sign_pref_saved" : "stevethetroll_sign_pref_failed")); }),
        UiControls.Button(_host.T("stevethetroll_sign_pref_use"), UsePreferred),
        UiControls.Button(_host.T("stevethetroll_sign_reset"), ResetStyle)));

      // The note is recreated on every Build, so an earlier message disappears. This is why
      // UsePreferred and ResetStyle call Status after Build.
      _status = UiControls.Note("");
      _content.Add(_status);

      var bottom = UiControls.Line(
        UiControls.Button(_host.T("stevethetroll_sign_save"), delegate { _host.Save(Name, Style); }, true),
        UiControls.Button(_host.T("stevethetroll_sign_cancel"), delegate { _host.Close("Cancel"); }));
      bottom.style.justifyContent = Justify.FlexEnd;
      bottom.style.marginTop = 12f;
      _content.Add(bottom);
    }

    private static VisualElement Grow(VisualElement e)
    {
      e.style.flexGrow = 1f;
      e.style.minWidth = 200f;
      return e;
    }

    private string AlignName(string a)
    {
      // Any code other than "l" or "r" gets the centre label, which matches Clamp's fallback to
      // 'c'.
      return _host.T(a == "l" ? "stevethetroll_sign_left" : a == "r" ? "stevethetroll_sign_right" : "stevethetroll_sign_center");
    }

    /// Name letter by letter - click to select (gold) for the per-letter colour tools.
    private void RebuildLetters()
    {
      if (_letters == null) return;
      _letters.Clear();
      // Letters are graphemes, so an emoji or a letter with combining marks is one chip and one
      // key in Style.Letters.
      var letters = SignStyle.SplitLetters(Name);
      // Needed when the name gets shorter. With "abcd" and letters 2 and 3 selected, shortening
      // the name to "ab" leaves nothing selected, so the tools never write past the end.
      _selected.RemoveWhere(delegate(int i) { return i >= letters.Count; });
      for (int i = 0; i < letters.Count; i++)
      {
        int idx = i;
        string hex;
        // A letter without its own colour is drawn in the text colour.
        if (!Style.Letters.TryGetValue(i, out hex)) hex = Style.Color;
        Color c;
        ColorUtility.TryParseHtmlString(hex, out c);
        var chip = new Label(letters[i]);
        chip.style.minWidth = 36f;
        chip.style.height = 40;
        chip.style.unityTextAlign = TextAnchor.MiddleCenter;
        chip.style.fontSize = 24;
        chip.style.color = c;
        chip.style.marginRight = 4f;
        chip.style.marginTop = 4f;
        chip.style.flexShrink = 0f;
        bool sel = _selected.Contains(i);
        chip.style.backgroundColor = UiKit.Track;
        UiKit.Radius(chip, 4f);
        // A selected chip gets a 2 px gold border; any other chip gets a 1 px border in the normal
        // colour.
        UiKit.Borders(chip, sel ? 2 : 1, sel ? UiKit.Gold : UiKit.Border);
        chip.RegisterCallback<PointerDownEvent>(delegate(PointerDownEvent e)
        {
          // Remove returns false when the index was not selected, so this one line toggles the
          // chip. The whole row is then redrawn to update its border.
          if (!_selected.Remove(idx)) _selected.Add(idx);
          UiLog.Verbose("SignMenuView: letter " + idx + " " + (_selected.Contains(idx) ? "selected" : "unselected"));
          RebuildLetters();
        }, TrickleDown.NoTrickleDown);
        _letters.Add(chip);
      }
    }

    private void SelectAll()
    {
      _selected.Clear();
      int n = SignStyle.SplitLetters(Name).Count;
      for (int i = 0; i < n; i++) _selected.Add(i);
      RebuildLetters();
    }

    private List<int> Sel()
    {
      // HashSet has no order, so the copy is sorted. Rainbow's hue order and Gradient's first and
      // last index depend on it; clicking 5, 1, 3 gives [1, 3, 5].
      var list = new List<int>(_selected);
      list.Sort();
      return list;
    }

    private void BaseColour(string h)
    {
      Style.Color = h;
      // Colouring the whole text is a fresh start - when every letter has its own colour, those
      // are dropped so the new text colour shows.
      int letters = SignStyle.SplitLetters(Name).Count, own = 0;
      // Only indexes inside the current name count. Entries left over from a longer earlier name
      // are ignored here, but Clear removes them too.
      for (int i = 0; i < letters; i++) if (Style.Letters.ContainsKey(i)) own++;
      // For "Hi" with both letters coloured, own is 2, which equals letters, so every letter
      // colour is dropped and the new text colour shows. If only one letter is coloured, both
      // colours are kept. An empty name never clears.
      if (letters > 0 && own == letters)
      {
        Style.Letters.Clear();
        Status(_host.T("stevethetroll_sign_letters_reset"));
        UiLog.Verbose("SignMenuView: all " + letters + " letters had their own colour, cleared for the text colour " + h);
      }
      RebuildLetters();
      Changed("colour " + h);
    }
    /// Picking a letter colour paints the SELECTED letters straight away; Paint and Gradient
    /// use it as well.
    private void LetterColour(string h)
    {
      _letterColour = h;
      var sel = Sel();
      // With nothing selected, the colour is only remembered and nothing is previewed.
      if (sel.Count == 0) { UiLog.Verbose("SignMenuView: letter colour " + h + " picked, no letter selected (Paint / Gradient use it)"); return; }
      foreach (int i in sel) Style.Letters[i] = h;
      RebuildLetters();
      Changed("letter colour " + h + " on " + sel.Count + " selected letter(s)");
    }

    private void Paint()
    {
      var sel = Sel();
      if (sel.Count == 0) { Status(_host.T("stevethetroll_sign_select_first")); return; }
      foreach (int i in sel) Style.Letters[i] = _letterColour;
      RebuildLetters();
      Changed("painted " + sel.Count + " letter(s) " + _letterColour);
    }

    private void Rainbow()
    {
      var sel = Sel();
      if (sel.Count == 0) { Status(_host.T("stevethetroll_sign_select_first")); return; }
      for (int n = 0; n < sel.Count; n++)
      {
        // Hues are spread evenly over the sorted selection from 0 up to, but not including, 1.
        // Four letters get hues 0, 0.25, 0.5 and 0.75, and a single letter gets 0.
        Color col = Color.HSVToRGB(sel.Count == 1 ? 0f : (float)n / sel.Count, 0.85f, 1f);
        // ToHtmlStringRGB returns six hex digits without '#', so the prefix is added here.
        Style.Letters[sel[n]] = "#" + ColorUtility.ToHtmlStringRGB(col);
      }
      RebuildLetters();
      Changed("rainbow over " + sel.Count + " letter(s)");
    }

    private void Gradient()
    {
      var sel = Sel();
      if (sel.Count == 0) { Status(_host.T("stevethetroll_sign_select_first")); return; }
      // The gradient covers every index from the first to the last selected one, including
      // unselected letters in between. Selecting 0 and 4 colours letters 0..4 from the text colour
      // to _letterColour, and done is 5.
      int done = Style.Gradient(sel[0], sel[sel.Count - 1], Style.Color, _letterColour);
      RebuildLetters();
      Changed("gradient over " + done + " letter(s) " + Style.Color + " -> " + _letterColour);
    }

    private void ClearLetters()
    {
      var sel = Sel();
      // With no selection, every letter colour is removed, including keys beyond the current name.
      if (sel.Count == 0)
      {
        int n = Style.Letters.Count;
        Style.Letters.Clear();
        RebuildLetters();
        Changed("cleared all " + n + " letter colour(s)");
        return;
      }
      foreach (int i in sel) Style.Letters.Remove(i);
      RebuildLetters();
      Changed("cleared " + sel.Count + " letter colour(s)");
    }

    private void AddEmoji(string em)
    {
      // The limit is counted in graphemes. When the name is full, it is left unchanged and a note
      // is shown.
      if (SignStyle.SplitLetters(Name).Count >= _host.MaxLetters) { Status(_host.T("stevethetroll_sign_name_full")); return; }
      Name += em;
      // A full Build rather than RebuildLetters, so the name text field also shows the appended
      // emoji.
      Build();
      Changed("emoji added");
    }

    /// Load the preferred style into the editor.
    private void UsePreferred()
    {
      var s = _host.LoadPreferred();
      // A null result leaves the editor unchanged and only shows a note.
      if (s == null) { Status(_host.T("stevethetroll_sign_pref_none")); return; }
      Style = s;
      Build();
      Changed("preferred style used");
      Status(_host.T("stevethetroll_sign_pref_used"));
    }

    private void ResetStyle()
    {
      // Only the style goes back to the defaults; Name is kept.
      Style = new SignStyle();
      Build();
      Changed("reset to the default style");
      Status(_host.T("stevethetroll_sign_reset_done"));
    }
  }
}

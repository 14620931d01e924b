using System;
using System.Collections.Generic;
using System.Text;
using KydlCore.Common;
using SteveTheTroll.Configuration;
using SteveTheTroll.Ui;
using TMPro;
using UnityEngine;

namespace SteveTheTroll.Features.Hubs.Infrastructure
{
  /// <summary>The engraved name board of a Troll Hub piece: the sign copy's text, drawn
  /// in the hub's saved name and <see cref="SignStyle"/>. The sign grows wider when the
  /// full name does not fit its board.</summary>
  internal class HubSign : MonoBehaviour, Hoverable, Interactable
  {
    internal const int MaxName = 20;
    /// <summary>Every live hub sign, so "edit THAT hub's sign" can find its sign.</summary>
    internal static readonly List<HubSign> Loaded = new List<HubSign>();
    internal string SignName { get; private set; } = "";
    internal SignStyle Style { get; private set; } = new SignStyle();

    private ZNetView _nview;
    private TMP_Text _text;
    private TMP_FontAsset _defFont;
    private float _drawnSize;
    private Vector3 _baseScale = Vector3.one;
    private uint _lastRev = uint.MaxValue;
    private SignStyle _previewStyle;
    private string _previewName;

    /// <summary>The owner, for "my sign" decisions, 0 while unknown.</summary>
    private long OwnerId { get { return _nview != null && _nview.GetZDO() != null ? _nview.GetZDO().GetLong(HubRegistry.OwnerKey, 0L) : 0L; } }
    /// <summary>The hub number, for "edit THIS hub's sign", 0 while unknown.</summary>
    internal int Number { get { return _nview != null && _nview.GetZDO() != null ? _nview.GetZDO().GetInt(HubRegistry.NumberKey, 0) : 0; } }
    /// <summary>
    /// False while there is no local player or the owner is not yet known, since a player ID is not
    /// 0 while an unknown owner reads as 0.
    /// </summary>
    internal bool Mine { get { Player lp = Player.m_localPlayer; return lp != null && OwnerId == lp.GetPlayerID(); } }

    private void Awake()
    {
      _nview = GetComponentInParent<ZNetView>();
      _text = GetComponentInChildren<TMP_Text>(true);
      // The base scale is kept, so Draw always widens from the original size rather than
      // compounding on an earlier widening.
      _baseScale = gameObject.transform.localScale;
      if (_text != null)
      {
        _defFont = _text.font;
        // Rich text is needed because the style renders its effects as markup.
        _text.richText = true;
      }
      // Without a network object the sign is neither listed nor refreshed, so HubSign.Of will not
      // find it.
      if (_nview == null || _nview.GetZDO() == null)
        return;
      Loaded.Add(this);
      Refresh();
      // Polls once a second; Refresh itself skips the repaint unless something has changed.
      InvokeRepeating(nameof(Refresh), 1f, 1f);
    }

    private void OnDestroy()
    {
      Loaded.Remove(this);
    }

    public string GetHoverName() { return Loc.T("stevethetroll_hub_piece"); }
    public float GetHoverOffset() { return 0f; }
    public string GetHoverText()
    {
      string text = "\"" + SignName + "\"";
      text += Mine ? "\n[<color=yellow><b>$KEY_Use</b></color>] " + Loc.T("stevethetroll_hub_hover_edit") : "";
      return Localization.instance != null ? Localization.instance.Localize(text) : text;
    }

    /// <summary>Only the owner's sign opens its style menu.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
      // A held key does nothing; only a single press by the owner, with the mod switched on, opens
      // the menu.
      if (hold || !ModSettings.On || !Mine)
        return false;
      return HubSignMenu.Open(this) == 1;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

    /// <summary>Repaints only when the ZDO or the font size setting actually changed.</summary>
    private void Refresh()
    {
      if (_nview == null || !_nview.IsValid())
        return;
      ZDO zdo = _nview.GetZDO();
      if (!Mathf.Approximately(_drawnSize, ModSettings.HubSignFontSize.Value))
      {
        _drawnSize = ModSettings.HubSignFontSize.Value;
        // Resetting the revision forces the repaint below even when the ZDO did not change.
        _lastRev = uint.MaxValue;
      }
      // The ZDO data revision goes up with every change to its data, so an equal value means
      // nothing new to draw.
      if (zdo.DataRevision == _lastRev)
        return;
      _lastRev = zdo.DataRevision;
      SignName = HubRegistry.NameOf(zdo, Number);
      List<string> problems = new List<string>();
      Style = SignStyle.Parse(zdo.GetString(HubRegistry.StyleKey, ""), problems);
      if (problems.Count > 0)
        ModLog.VerboseWarn("HubSign '" + SignName + "': style read with problems: " + string.Join("; ", problems));
      // A menu preview keeps its own style; the moment it closes, the ZDO decides again.
      if (_previewStyle == null)
        Draw(SignName, Style);
    }

    /// <summary>Renders the name in the style and scales the sign so the whole line fits.</summary>
    private void Draw(string name, SignStyle style)
    {
      if (_text == null)
        return;
      string font = SignFonts.Apply(_text, style, _defFont, ModSettings.HubSignFontSize.Value);
      _text.text = style.Render(name, SignFonts.EmojiFont);
      _text.ForceMeshUpdate(false, false);
      float line = _text.preferredWidth;
      float board = _text.rectTransform.rect.width;
      // Widens only, never shrinks, up to 40x, with 5% margin. Example: a 190-wide line on a
      // 100-wide board gives 190 / 95 = 2.0.
      float scale = board > 0.001f ? Mathf.Clamp(line / (board * 0.95f), 1f, 40f) : 1f;
      transform.localScale = _baseScale * scale;
      ModLog.Verbose("HubSign: drawn '" + name + "' (" + font + "), line " + line.ToString("0.0") + " of " + board.ToString("0.0") + " -> sign x" + scale.ToString("0.00"));
    }

    /// <summary>Placement / save preview: draw a candidate style now, without writing
    /// the ZDO; <see cref="EndPreview"/> puts the saved text back.</summary>
    internal void Preview(string name, SignStyle style)
    {
      _previewName = name;
      // A copy, so the menu can keep changing its own style object without touching the preview.
      _previewStyle = style.Clone();
      Draw(_previewName, _previewStyle);
    }

    internal void EndPreview()
    {
      if (_previewStyle == null)
        return;
      _previewName = null;
      _previewStyle = null;
      Draw(SignName, Style);
    }

    /// <summary>Writes the name and the style to the hub's ZDO and redraws. Returns what
    /// was stored, for the feedback line.</summary>
    internal string Save(string name, SignStyle style)
    {
      name = Clean(name);
      if (_nview == null || !_nview.IsValid())
      {
        ModLog.Warn("HubSign: save refused, the hub has no network object");
        return SignName;
      }
      // Takes ownership before writing, so the writes below belong to this client.
      _nview.ClaimOwnership();
      ZDO zdo = _nview.GetZDO();
      zdo.Set(HubRegistry.NameKey, name);
      zdo.Set(HubRegistry.StyleKey, style.Serialize());
      _previewName = null;
      _previewStyle = null;
      // Forces Refresh to reread the ZDO right away instead of waiting for the next poll.
      _lastRev = uint.MaxValue;
      Refresh();
      ModLog.Info("HubSign: saved '" + name + "' for hub " + Number + " at " + transform.position.ToString("0.0"));
      // The fresh name, not the stale one.
      return SignName;
    }

    /// <summary>Control characters dropped, the ends trimmed, the length capped.</summary>
    internal static string Clean(string name)
    {
      if (string.IsNullOrEmpty(name))
        return "";
      StringBuilder b = new StringBuilder();
      foreach (char c in name)
      {
        if (!char.IsControl(c))
          b.Append(c);
      }
      // The text is split into letters, not chars, so the cap of MaxName never cuts a multi-char
      // letter such as an emoji in half.
      List<string> letters = SignStyle.SplitLetters(b.ToString().Trim());
      if (letters.Count > MaxName)
        letters.RemoveRange(MaxName, letters.Count - MaxName);
      return string.Concat(letters.ToArray());
    }

    /// <summary>The loaded sign of one hub - number AND owner; null while the hub is not
    /// loaded here.</summary>
    internal static HubSign Of(long owner, int number)
    {
      foreach (HubSign s in Loaded)
      {
        if (s != null && s.OwnerId == owner && s.Number == number)
          return s;
      }
      return null;
    }
  }
}

/*
 * Drives the text on each hub's sign from data stored on the hub's root ZDO. Awake registers signs
 * that have a live ZDO and polls Refresh every second; Refresh reparses only when the ZDO's data
 * revision or the configured font size changes. The sign menu can draw a temporary preview and
 * leave the stored values alone, and Save writes the cleaned name and serialized style back to the
 * ZDO. Save then ends the preview and redraws. Of lets other code find the loaded sign of a given
 * owner's hub number.
 */
using System.Collections.Generic;
using System.Text;
using KydlCore.Common;
using SteveTheTroll.Configuration;
using SteveTheTroll.Ui;
using TMPro;
using UnityEngine;

namespace SteveTheTroll.Features.Hubs.Infrastructure
{
    // The hub's sign: one for the whole hub. It shows the hub's name, held on the hub's
    // network object (see HubRegistry.NameKey), so every player sees the same. The owner sets
    // the name and its style through the sign menu ([E] on the sign).
    internal class HubSign : MonoBehaviour, Hoverable, Interactable
    {
        // Every loaded hub's sign.
        internal static readonly List<HubSign> Loaded = new List<HubSign>();

        internal string SignName { get; private set; } = "";
        internal SignStyle Style { get; private set; } = new SignStyle();
        internal int Number
        {
            // 0 when the sign has no network object, which HubRegistry.NameOf turns into the
            // default name for 0.
            get { return _nview != null && _nview.GetZDO() != null ? (int)_nview.GetZDO().GetInt(HubRegistry.NumberKey, 0) : 0; }
        }
        // The hub's own owner: the only one whose [E] opens the menu.
        long OwnerId
        {
            get { return _nview != null && _nview.GetZDO() != null ? _nview.GetZDO().GetLong(HubRegistry.OwnerKey, 0L) : 0L; }
        }
        internal bool Mine
        {
            get { Player p = Player.m_localPlayer; return p != null && OwnerId == p.GetPlayerID(); }
        }

        /// <summary>
        /// Maximum length in letters as split by SignStyle.SplitLetters, not in chars.
        /// </summary>
        internal const int MaxName = 20;
        /// <summary>
        /// uint.MaxValue marks "never drawn", so the next Refresh redraws whatever the real
        /// revision is.
        /// </summary>
        uint _lastRev = uint.MaxValue;
        TMP_FontAsset _defFont;
        Vector3 _baseScale = Vector3.one;
        /// <summary>
        /// Font size of the last draw, compared against the setting to spot changes.
        /// </summary>
        float _drawnSize;
        ZNetView _nview;
        /// <summary>
        /// While _previewStyle is set, Refresh keeps the stored values up to date without
        /// overwriting the preview on screen.
        /// </summary>
        string _previewName;
        SignStyle _previewStyle;
        TMP_Text _text;

        void Awake()
        {
            _nview = GetComponentInParent<ZNetView>();
            _text = GetComponentInChildren<TMP_Text>(true);
            // Captured once, so the fitting in Draw always scales from the original size instead
            // of compounding.
            _baseScale = transform.localScale;
            if (_text != null)
            {
                _defFont = _text.font;
                _text.richText = true;
            }

            // Copies without a ZDO, such as the prefab itself, are never registered or polled.
            if (_nview == null || _nview.GetZDO() == null) return;
            Loaded.Add(this);
            Refresh();
            // Invoked by method name, so renaming Refresh would silently stop the polling.
            InvokeRepeating("Refresh", 1f, 1f);
        }

        void OnDestroy()
        {
            Loaded.Remove(this);
        }

        public string GetHoverName()
        {
            return Loc.T("stevethetroll_hub_piece");
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        public string GetHoverText()
        {
            string t = "\"" + SignName + "\"";
            t += Mine ? "\n[<color=yellow><b>$KEY_Use</b></color>] " + Loc.T("stevethetroll_hub_hover_edit") : "";
            return Localization.instance != null ? Localization.instance.Localize(t) : t;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Holding the key, the mod being off, or a player other than the owner leaves the
            // interaction unhandled.
            if (hold || !ModSettings.On || !Mine) return false;
            // Reports handled only when the menu returns 1.
            return HubSignMenu.Open(this) == 1;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        void Refresh()
        {
            if (_nview == null || !_nview.IsValid()) return;
            ZDO z = _nview.GetZDO();

            // The chosen size is part of the drawing, so a change forces a redraw.
            if (!Mathf.Approximately(_drawnSize, ModSettings.HubSignFontSize.Value)) { _drawnSize = ModSettings.HubSignFontSize.Value; _lastRev = uint.MaxValue; }

            // Unchanged data skips parsing and drawing on the once-a-second poll.
            if (z.DataRevision == _lastRev) return;
            _lastRev = z.DataRevision;
            SignName = HubRegistry.NameOf(z, Number);
            List<string> problems = new List<string>();
            // A bad or empty style string still yields a style; problems are only logged.
            Style = SignStyle.Parse(z.GetString(HubRegistry.StyleKey, ""), problems);
            if (problems.Count > 0) ModLog.VerboseWarn("HubSign '" + SignName + "': style read with problems: " + string.Join("; ", problems));
            if (_previewStyle == null) Draw(SignName, Style);
        }

        void Draw(string name, SignStyle style)
        {
            if (_text == null) return;
            string font = SignFonts.Apply(_text, style, _defFont, ModSettings.HubSignFontSize.Value);
            _text.text = style.Render(name, SignFonts.EmojiFont);
            _text.ForceMeshUpdate();

            // Fit the sign to its letters: as wide as the name needs, never narrower.
            float width = _text.preferredWidth, space = _text.rectTransform.rect.width;
            // Example: a preferred width of 30 in a 20-wide rect gives 30 / 19, about 1.58; a name
            // that fits within 95% of the rect keeps scale 1, and 40 is the upper bound.
            float f = space > 0.001f ? Mathf.Clamp(width / (space * 0.95f), 1f, 40f) : 1f;
            transform.localScale = _baseScale * f;
            ModLog.Verbose("HubSign: drawn '" + name + "' (" + font + "), line " + width.ToString("0.0") + " of " + space.ToString("0.0") + " -> sign x" + f.ToString("0.00"));
        }

        internal void Preview(string name, SignStyle style)
        {
            _previewName = name;
            // Cloned so later edits to the caller's style object do not change the preview on its
            // own.
            _previewStyle = style.Clone();
            Draw(_previewName, _previewStyle);
        }

        internal void EndPreview()
        {
            // Without an active preview there is nothing to restore, so no redraw happens.
            if (_previewStyle == null) return;
            _previewName = null;
            _previewStyle = null;
            Draw(SignName, Style);
        }

        internal string Save(string name, SignStyle style)
        {
            name = Clean(name);
            if (_nview == null || !_nview.IsValid()) { ModLog.Warn("HubSign: save refused, the hub has no network object"); return SignName; }
            // Ownership is claimed before writing so the two values are set by the ZDO's owner.
            _nview.ClaimOwnership();
            ZDO z = _nview.GetZDO();
            z.Set(HubRegistry.NameKey, name);
            z.Set(HubRegistry.StyleKey, style.Serialize());
            _previewName = null;
            _previewStyle = null;
            // Forces the following Refresh to redraw even if the revision check would otherwise
            // match.
            _lastRev = uint.MaxValue;
            Refresh();
            ModLog.Info("HubSign: saved '" + name + "' for hub " + Number + " at " + transform.position.ToString("0.0"));
            // Returns the name as stored after cleaning, or the default name if cleaning left it
            // empty.
            return SignName;
        }

        // A sign name is one line: control characters out, surrounding spaces out.
        internal static string Clean(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            StringBuilder sb = new StringBuilder();
            // Removes line breaks and other control characters anywhere in the name, not only at
            // the ends.
            foreach (char c in name) if (!char.IsControl(c)) sb.Append(c);
            // Cut by letter, so an emoji or a tag at the cut is never split.
            List<string> letters = SignStyle.SplitLetters(sb.ToString().Trim());
            // Example: 25 letters keep the first 20.
            if (letters.Count > MaxName) letters.RemoveRange(MaxName, letters.Count - MaxName);
            return string.Concat(letters.ToArray());
        }

        internal static HubSign Of(long owner, int number)
        {
            // Returns null when that hub's sign is not loaded nearby, even if the hub exists.
            foreach (HubSign h in Loaded) if (h != null && h.OwnerId == owner && h.Number == number) return h;
            return null;
        }
    }
}

using System;
using KydlCore.Common;

namespace SteveTheTroll.Presentation.Notifications
{
    /// <summary>
    /// The place for Steve the Troll's messages to the player — the ONE switch for how they're shown.
    /// Most go in the LEFT-hand stack, the way the game shows discoveries and the "X has tamed a Troll."
    /// line — and the troll command lines join that same stack.
    ///
    /// A call picks a <see cref="Kind"/>; the colour it paints sits here, in one table, so the good/bad
    /// colours read the same everywhere. Use <see cref="Show"/> for the left-hand stack (the usual case),
    /// <see cref="Big"/> for the big one-off moments (first tame, the "Result:" of a command),
    /// <see cref="Timed"/> for the timed task readout, and <see cref="Paint"/> where a colour is needed
    /// without a message (a sentence of the troll's own).
    /// </summary>
    internal static class Notify
    {
        /// <summary>What kind of news a message is — the colour it shows in.</summary>
        internal enum Kind
        {
            Info,
            Good,
            Warn,
            Bad,
            Farm,
            Attack,
            Death,
            // A job done well: the same green as Good.
            Ok = Good,
        }

        /// <summary>The hex colour the text is painted in for a kind.</summary>
        private static string Colour(Kind k)
        {
            switch (k)
            {
                case Kind.Good:   return "#9BE07A";   // green
                case Kind.Warn:   return "#FFB347";   // orange
                case Kind.Bad:    return "#FF6B6B";   // red
                case Kind.Farm:   return "#C9A227";   // bronze
                case Kind.Attack: return "#FF4040";   // bright red
                case Kind.Death:  return "#5AA9FF";   // blue
                // Info and any kind without a case of its own get cream.
                default:          return "#E8E0D0";   // cream
            }
        }

        /// <summary>The text wrapped in the colour tags for a kind.</summary>
        internal static string Paint(string text, Kind kind)
        {
            // Rich-text colour tags around the text; tags already inside the text still take
            // effect.
            return "<color=" + Colour(kind) + ">" + text + "</color>";
        }

        /// <summary>A message in the left-hand stack, painted by its kind (green good, red bad, orange warning and so on).</summary>
        internal static bool Show(string text, Kind kind)
        {
            Player p = Player.m_localPlayer;
            ModLog.Verbose("Notify: [" + kind + "] " + text + (p == null ? " (no local player - not shown)" : ""));
            // No local player: nothing is shown and false is returned.
            if (p == null) return p != null;
            // Passing lets TrollMessages.ToLeft pass this message untouched even inside a troll's
            // scope; finally clears it even if Message throws.
            TrollMessages.Passing = true;
            try { p.Message(MessageHud.MessageType.TopLeft, Paint(text, kind)); }
            finally { TrollMessages.Passing = false; }
            return p != null;
        }

        /// <summary>The big one-off moments — a troll's first tame, the "Result:" of a command.</summary>
        internal static bool Big(string text, Kind kind)
        {
            Player p = Player.m_localPlayer;
            ModLog.Verbose("Notify: BIG [" + kind + "] " + text + (p == null ? " (no local player - not shown)" : ""));
            if (p == null) return p != null;
            TrollMessages.Passing = true;
            // A centre message at 150% size, with the colour tags inside the size tag.
            try { p.Message(MessageHud.MessageType.Center, "<size=150%>" + Paint(text, kind) + "</size>"); }
            finally { TrollMessages.Passing = false; }
            return p != null;
        }

        /// <summary>A message that STAYS up for <paramref name="seconds"/>, near the top of the screen.</summary>
        internal static bool Timed(string text, Kind kind, float seconds)
        {
            MessageHud h = MessageHud.instance;
            ModLog.Verbose("Notify: TIMED " + seconds.ToString("0.#") + " s [" + kind + "] " + text);
            // False while the HUD, its text or the player is missing; nothing is created then.
            if (h == null || h.m_messageText == null || Player.m_localPlayer == null) return false;

            // The text object is cloned once, from the HUD's centre text or else its message text,
            // kept under the HUD and reused by every later call.
            if (_timed == null)
            {
                var clone = UnityEngine.Object.Instantiate(
                    (h.m_messageCenterText != null ? h.m_messageCenterText : h.m_messageText).gameObject, h.transform);
                clone.name = "STT_TimedMessage";
                _timed = clone.GetComponent<TMPro.TMP_Text>();
                var rt = _timed.rectTransform;
                rt.anchorMin = rt.anchorMax = new UnityEngine.Vector2(0.5f, 1f);
                rt.pivot = new UnityEngine.Vector2(0.5f, 1f);
                // Anchored at top centre, 170 px down, in a 1600 x 60 box; overflow lets longer
                // text run past the box instead of being cut.
                rt.sizeDelta = new UnityEngine.Vector2(1600f, 60f);
                rt.anchoredPosition = new UnityEngine.Vector2(0f, -170f);
                _timed.alignment = TMPro.TextAlignmentOptions.Top;
                _timed.textWrappingMode = TMPro.TextWrappingModes.Normal;
                _timed.overflowMode = TMPro.TextOverflowModes.Overflow;
                _timed.richText = true;
            }
            _timed.text = Paint(text, kind);
            _timed.gameObject.SetActive(true);
            // A new call replaces the text and restarts the time: 5 s at Time.time 100 hides it at
            // the first TickTimed from 105 on.
            _timedUntil = UnityEngine.Time.time + seconds;
            return true;
        }

        /// <summary>Puts the timed message away when its time is up.</summary>
        internal static void TickTimed()
        {
            // Only this hides the timed message, so it has to be called regularly.
            if (_timed != null && _timed.gameObject.activeSelf && UnityEngine.Time.time >= _timedUntil)
                _timed.gameObject.SetActive(false);
        }

        private static TMPro.TMP_Text _timed;
        private static float _timedUntil;
    }
}

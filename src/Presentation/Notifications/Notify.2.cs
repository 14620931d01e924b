/*
 * Shows coloured on-screen notes for the local player. Show and Big hand TMP-tagged text to
 * Player.Message and set TrollMessages.Passing around that call, so the ShowMessage prefix leaves
 * them untouched; finally resets the flag even if Message throws. Timed manages one lazily cloned
 * HUD text object with a deadline, and TickTimed must be called regularly to hide it.
 */
using KydlCore.Common;
using UnityEngine;

namespace SteveTheTroll.Presentation.Notifications
{
    internal static class Notify
    {
        /// <summary>
        /// _timed is created on the first Timed call and reused; _timedUntil is its deadline in
        /// Time.time seconds.
        /// </summary>
        private static TMPro.TMP_Text _timed;
        private static float _timedUntil;

        internal enum Kind
        {
            Info,   // white
            Good,   // green
            Warn,   // orange
            Bad,    // red
            Farm,   // amber
            Attack, // red
            Death,  // blue
        }

        /// <summary>
        /// Kinds without a case here, which means Info, fall to the default colour.
        /// </summary>
        private static string Colour(Kind k)
        {
            switch (k)
            {
                case Kind.Good:
                    return "#9BE07A";
                case Kind.Warn:
                    return "#FFB347";
                case Kind.Bad:
                    return "#FF6B6B";
                case Kind.Farm:
                    return "#C9A227";
                case Kind.Attack:
                    return "#FF4040";
                case Kind.Death:
                    return "#5AA9FF";
                default:
                    return "#E8E0D0";
            }
        }

        // The game renders message text with TMP, so a colour tag shows.
        internal static string Paint(string text, Kind kind)
        {
            // The text is not escaped, so any rich-text tags inside it are parsed as well.
            return "<color=" + Colour(kind) + ">" + text + "</color>";
        }

        // Left-side message (Toast) in a colour matching the event.
        internal static bool Show(string text, Kind kind)
        {
            Player p = Player.m_localPlayer;
            ModLog.Verbose("Notify: [" + kind + "] " + text
                + (p == null ? " (no local player - not shown)" : ""));
            if (p == null)
            {
                // With no local player the message is dropped rather than queued, and false is
                // returned.
                return p != null;
            }

            TrollMessages.Passing = true;
            try
            {
                p.Message(MessageHud.MessageType.TopLeft, Paint(text, kind));
            }
            finally
            {
                TrollMessages.Passing = false;
            }

            return p != null;
        }

        // Big centre message.
        internal static bool Big(string text, Kind kind)
        {
            Player p = Player.m_localPlayer;
            ModLog.Verbose("Notify: BIG [" + kind + "] " + text
                + (p == null ? " (no local player - not shown)" : ""));
            if (p == null)
            {
                return p != null;
            }

            TrollMessages.Passing = true;
            try
            {
                // The size tag wraps the colour tag, so the whole coloured text is drawn at 150%.
                p.Message(MessageHud.MessageType.Center,
                    "<size=150%>" + Paint(text, kind) + "</size>");
            }
            finally
            {
                TrollMessages.Passing = false;
            }

            return p != null;
        }

        // Timed note: a clone of the game's message text, placed top-centre,
        // in the message group's colour, gone on its own after the given
        // time. One shared object: a second trigger before it expires
        // replaces the text and restarts the timer.
        internal static bool Timed(string text, Kind kind, float seconds)
        {
            MessageHud hud = MessageHud.instance;
            ModLog.Verbose("Notify: TIMED " + seconds.ToString("0.#") + " s [" + kind + "] " + text);
            // False means nothing was created or shown. m_messageText must exist even when the
            // centre text is the one cloned.
            if (hud == null || hud.m_messageText == null
                || Player.m_localPlayer == null)
            {
                return false;
            }

            // A destroyed clone compares equal to null under Unity's overload, so a fresh clone is
            // made, for example after the HUD is rebuilt.
            if (_timed == null)
            {
                // The clone is parented to the HUD so it is drawn with it and keeps the source
                // text's font and style.
                GameObject go = Object.Instantiate(
                    (hud.m_messageCenterText != null
                        ? hud.m_messageCenterText
                        : hud.m_messageText).gameObject, hud.transform);
                go.name = "STT_TimedMessage";
                _timed = go.GetComponent<TMPro.TMP_Text>();

                RectTransform rt = _timed.rectTransform;
                // Anchor and pivot both sit at the top centre, so the 1600×60 box hangs 170 units
                // below the top edge.
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f); // top centre
                rt.pivot = new Vector2(0.5f, 1f);
                rt.sizeDelta = new Vector2(1600f, 60f);
                rt.anchoredPosition = new Vector2(0f, -170f);        // near the top edge
                _timed.alignment = TMPro.TextAlignmentOptions.Top;   // centred
                _timed.textWrappingMode = TMPro.TextWrappingModes.Normal;
                _timed.overflowMode = TMPro.TextOverflowModes.Overflow;
                _timed.richText = true;
            }

            _timed.text = Paint(text, kind);
            _timed.gameObject.SetActive(true);
            // For example, a call at Time.time 100 with 5 seconds is hidden by the first TickTimed
            // at or after 105; another call in between moves the deadline.
            _timedUntil = Time.time + seconds;
            return true;
        }

        // Hides the note once its time ran out.
        internal static void TickTimed()
        {
            // Checking activeSelf avoids calling SetActive again on an already hidden note.
            if (_timed != null && _timed.gameObject.activeSelf && Time.time >= _timedUntil)
            {
                _timed.gameObject.SetActive(false);
            }
        }
    }
}

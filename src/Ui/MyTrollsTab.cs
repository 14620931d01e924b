using System;
using System.Collections.Generic;
using System.Globalization;
using KydlCore.Ui;
using UnityEngine.UIElements;

namespace SteveTheTroll.Ui
{
    // The My Trolls tab: every spawned troll with its distance from the player and a
    // Follow / Kill pair, nothing else.
    //
    // The distance is read once per second while the row is on screen, not once per frame:
    // a troll walking away should read as a number creeping up, not as noise.
    internal static class MyTrollsTab
    {
        private const float NameWidth = 170f;
        private const float DistanceWidth = 90f;
        private const float ButtonWidth = 90f;

        internal static VisualElement Build(Func<string, string> text, IList<TrollInfo> trolls, TrollActions actions)
        {
            VisualElement root = new VisualElement { name = "stevethetroll-mytrolls-tab" };
            root.style.flexShrink = 0f;

            root.Add(UiControls.Heading(text("stevethetroll_mytrolls_heading")));
            root.Add(UiControls.Note(text("stevethetroll_mytrolls_note")));

            // A null or empty list shows the none note with no header row.
            if (trolls == null || trolls.Count == 0)
            {
                root.Add(UiControls.Note(text("stevethetroll_troll_none")));
                return root;
            }

            root.Add(Row(Cell(text("stevethetroll_troll_name"), NameWidth, true),
                         Cell(text("stevethetroll_troll_distance"), DistanceWidth, true)));
            int shown = 0;
            foreach (TrollInfo troll in trolls)
            {
                root.Add(TrollRow(text, troll, actions));
                shown++;
            }
            UiLog.Verbose("MyTrollsTab: built, " + shown + " troll row(s), actions "
                          + (actions == null ? "none" : "follow " + (actions.Follow != null) + ", kill " + (actions.Kill != null) + ", distance " + (actions.Distance != null)));
            return root;
        }

        // One troll: name, live distance, Follow, Kill.
        //
        // Kill asks first: a prompt with the name, a Yes and a No. Only Yes reaches the
        // callback; No puts the buttons back.
        private static VisualElement TrollRow(Func<string, string> text, TrollInfo t, TrollActions actions)
        {
            // The local copy is what every closure below captures.
            TrollInfo troll = t;

            Label distance = Cell(DistanceText(Distance(actions, troll)), DistanceWidth, false);
            VisualElement buttons = new VisualElement();
            buttons.style.flexDirection = FlexDirection.Row;
            buttons.style.alignItems = Align.Center;
            buttons.style.flexGrow = 1f;

            VisualElement row = Row(
                Cell(troll.Shown(text), NameWidth, false),
                distance,
                buttons);

            // Declaring normal as null first lets the Yes and No handlers inside its own body call
            // it again.
            System.Action normal = null;
            normal = new System.Action(() =>
            {
                buttons.Clear();
                // A troll is dead when its DiedTicks is above zero; zero or less means alive.
                if (troll.DiedTicks > 0L)
                {
                    // A dead troll gets no buttons; the row stays as the record of its death.
                    buttons.Add(Cell(text("stevethetroll_mytrolls_dead"), -1f, false));
                    return;
                }
                buttons.Add(Fixed(UiControls.Button(text("stevethetroll_follow"), () =>
                {
                    UiLog.Verbose("MyTrollsTab: Follow pressed for " + troll.Shown(null) + " [" + troll.Id + "], "
                                  + (troll.Loaded ? "loaded" : "far"));
                    if (actions != null && actions.Follow != null)
                    {
                        actions.Follow(troll.Id);
                    }
                }, false)));
                buttons.Add(Fixed(UiControls.Button(text("stevethetroll_kill"), () =>
                {
                    UiLog.Verbose("MyTrollsTab: Kill pressed for " + troll.Shown(null) + " [" + troll.Id + "] - asking");
                    // The prompt takes the place of the Follow and Kill buttons in the same
                    // container, so the row keeps its layout.
                    buttons.Clear();
                    buttons.Add(Cell(string.Format(text("stevethetroll_kill_confirm"), troll.Shown(text)), -1f, false));
                    buttons.Add(Fixed(UiControls.Button(text("stevethetroll_yes"), () =>
                    {
                        UiLog.Verbose("MyTrollsTab: Kill confirmed for " + troll.Shown(null) + " [" + troll.Id + "]");
                        if (actions != null && actions.Kill != null)
                        {
                            actions.Kill(troll.Id);
                        }

                        // Back to the normal row; the tick below switches it once the death
                        // is recorded.
                        normal();
                    }, true)));
                    buttons.Add(Fixed(UiControls.Button(text("stevethetroll_no"), () =>
                    {
                        UiLog.Verbose("MyTrollsTab: Kill cancelled for " + troll.Shown(null));
                        normal();
                    }, false)));
                }, false)));
            });
            normal();

            // One tick a second while the row is on a panel: the distance is refreshed, and
            // when the troll dies the buttons are swapped for the death note.
            bool dead = troll.DiedTicks > 0L;
            distance.schedule.Execute(() =>
            {
                string next = DistanceText(Distance(actions, troll));
                // The label is only written when the text changes, so a troll that has not moved
                // causes no relayout.
                if (distance.text != next)
                {
                    distance.text = next;
                }
                if (dead != (troll.DiedTicks > 0L))
                {
                    dead = troll.DiedTicks > 0L;
                    UiLog.Verbose("MyTrollsTab: " + troll.Shown(null) + " died - buttons off");
                    normal();
                }
            }).Every(1000L);

            return row;
        }

        private static float Distance(TrollActions actions, TrollInfo t)
        {
            // Without a distance callback the value is -1, which DistanceText shows as "-".
            return actions != null && actions.Distance != null ? actions.Distance(t.Id) : -1f;
        }

        // Whole metres below 1000, kilometres with one decimal from there on; a negative or
        // unknown distance reads as "-".
        internal static string DistanceText(float metres)
        {
            if (float.IsNaN(metres) || metres < 0f)
            {
                return "-";
            }
            // At 1000 m the format switches, so 999.6 m reads "1000 m" while 1234 m reads "1.2
            // km".
            if (metres >= 1000f)
            {
                return (metres / 1000f).ToString("0.0", CultureInfo.InvariantCulture) + " km";
            }
            return Math.Round(metres).ToString("0", CultureInfo.InvariantCulture) + " m";
        }

        private static Button Fixed(Button b)
        {
            b.style.width = ButtonWidth;
            b.style.flexShrink = 0f;
            b.style.marginRight = 4f;
            return b;
        }

        private static VisualElement Row(params VisualElement[] cells)
        {
            VisualElement row = new VisualElement();
            row.style.flexDirection = FlexDirection.Row;
            row.style.alignItems = Align.Center;
            row.style.flexShrink = 0f;
            row.style.marginTop = 3f;
            row.style.marginBottom = 3f;
            foreach (VisualElement cell in cells)
            {
                row.Add(cell);
            }
            return row;
        }

        // width < 0 means the cell takes whatever is left (the death note and the kill prompt).
        private static Label Cell(string content, float width, bool header)
        {
            // Header cells use the smaller dim text, and body cells use the larger normal text.
            Label label = UiKit.Label(content, header ? 18 : 22, header ? UiKit.TextDim : UiKit.Text);
            // Normal wrapping lets a long name or prompt break onto several lines instead of
            // overflowing its cell.
            label.style.whiteSpace = WhiteSpace.Normal;
            if (width >= 0f)
            {
                label.style.width = width;
                label.style.flexShrink = 0f;
            }
            else
            {
                label.style.flexGrow = 1f;
                label.style.flexShrink = 1f;
            }
            return label;
        }
    }
}

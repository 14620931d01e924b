/*
 * Builds the mod menu window from a list of tab pages and a matching list of tab titles. Every
 * page is added to the window's scroll content, and a tab bar toggles which page is displayed. The
 * three troll tabs are added only when the list holds a troll with no death time. Their rows and
 * dropdowns call the callbacks passed in, and repeating schedules re-read the shared TrollInfo
 * objects, so changes to those objects show up while the menu stays open.
 */
using KydlCore.Ui;

using System;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UIElements;

namespace SteveTheTroll.Ui
{
    /// <summary>
    /// The mod menu window: a title bar, a tab bar and the tabs - Slippers,
    /// Costume (when given) and, with at least one living tamed troll,
    /// My trolls, Troll (a goal and a go-farm button per troll) and Trolls
    /// (the details of one picked troll). Texts come through the
    /// <c>text</c> delegate passed in.
    /// </summary>
    internal static class MainMenuView
    {
        /// <summary>
        /// These are the model keys passed to ModelViewportView.Build, together with each tab's
        /// scene factory.
        /// </summary>
        internal const string SlippersModel = "slippers";
        internal const string CostumeModel = "costume";

        /// <summary>
        /// Work tab column widths. The header row and every troll row use the same constants so the
        /// columns line up. The farming column has no width and takes the rest of the row.
        /// </summary>
        private const float NameWidth = 140.0f;
        private const float StatusWidth = 150.0f;
        private const float FocusWidth = 160.0f;
        private const float GoWidth = 110.0f;

        /// <summary>
        /// startTab indexes the tabs actually built, and the order shifts with costume. With a
        /// costume and a living troll the tabs are Slippers 0, Costume 1, My trolls 2, Troll 3 and
        /// Trolls 4; without a costume, My trolls is 1. nowTicks is the time the troll details are
        /// measured from.
        /// </summary>
        internal static VisualElement Build(Func<string, string> text, Action onClose,
            SlipperData slippers, Func<IModelScene> makeScene, ViewerSettings viewer,
            IList<TrollInfo> trolls, Action<string, string> focusChosen,
            Action<string> goFarm, int startTab = 0, long nowTicks = 0L,
            CostumeData costume = null, Func<IModelScene> makeCostumeScene = null,
            TrollActions actions = null)
        {
            VisualElement window = UiKit.Window(text("stevethetroll_menu_title"),
                text("stevethetroll_menu_footer"), onClose, out UiScroll scroll);

            bool hasTrolls = false;
            if (trolls != null)
            {
                foreach (TrollInfo entry in trolls)
                {
                    // A troll counts as living when DiedTicks is zero or negative, and one such
                    // entry is enough. The troll tabs still receive the whole list, dead entries
                    // included.
                    if (entry.DiedTicks <= 0L)
                    {
                        hasTrolls = true;  // troll tabs need at least one living troll
                    }
                }
            }

            // the slippers lead - the first tab you open
            List<VisualElement> pages = new List<VisualElement>
            {
                SlippersTab(text, slippers, makeScene, viewer)
            };
            List<string> titles = new List<string>
            {
                text("stevethetroll_tab_slippers")
            };
            // The costume tab is built whenever costume is set, even if makeCostumeScene is null.
            if (costume != null)
            {
                pages.Add(CostumeTab(text, costume, makeCostumeScene, viewer));
                titles.Add(text("stevethetroll_tab_costume"));
            }

            if (hasTrolls)
            {
                // my trolls first
                pages.Add(MyTrollsTab.Build(text, trolls, actions));
                titles.Add(text("stevethetroll_tab_mytrolls"));
                pages.Add(WorkTab(text, trolls, focusChosen, goFarm));
                titles.Add(text("stevethetroll_tab_troll"));
                pages.Add(TrollsTab(text, trolls, nowTicks));
                titles.Add(text("stevethetroll_tab_trolls"));
            }

            // pages and titles are filled in step, so tab i always matches title i in the tab bar.
            VisualElement[] tabs = pages.ToArray();
            foreach (VisualElement page in tabs)
            {
                scroll.Content.Add(page);
            }

            // The bar calls ShowTab with the new index on every switch. The first ShowTab uses
            // tabBar.Selected rather than startTab, so the page shown matches what the bar has
            // selected.
            TabBar tabBar = new TabBar(titles.ToArray(), startTab,
                index => ShowTab(tabs, index));
            ShowTab(tabs, tabBar.Selected);
            window.Insert(1, tabBar.Root);  // under the title, above the tab contents

            UiLog.Verbose("MainMenuView: built (" + tabs.Length + " tabs, start tab " +
                tabBar.Selected + ", slippers " + (slippers != null ? slippers.ToString() : "none") +
                ", 3D scene " + (makeScene != null ? "yes" : "no") +
                ", costume " + (costume != null ? costume.ToString() : "none") +
                ", trolls " + (trolls != null ? trolls.Count : 0) +
                ", troll tabs " + (hasTrolls ? "shown" : "hidden (no living tamed troll)") + ")");
            return window;
        }

        // ---------------------------------------------------------------
        // Slippers tab: the 3D model, the description, then the details

        internal static VisualElement SlippersTab(Func<string, string> text,
            SlipperData d, Func<IModelScene> makeScene, ViewerSettings viewer)
        {
            VisualElement tab = new VisualElement { name = "stevethetroll-slippers-tab" };
            tab.style.flexShrink = 0.0f;

            // With no data the viewport is still built, with an empty fallback name, before the
            // unavailable note and the early return.
            string fallbackName = d != null ? d.Name : "";
            tab.Add(ModelViewportView.Build(fallbackName, SlippersModel, makeScene,
                viewer, text("stevethetroll_viewer_hint"),
                text("stevethetroll_viewer_reset"),
                text("stevethetroll_viewer_unavailable")));

            if (d == null)
            {
                tab.Add(UiControls.Note(text("stevethetroll_details_unavailable")));
                return tab;
            }

            tab.Add(UiControls.Heading(d.Name));
            tab.Add(UiControls.Note(d.Description));

            IList<DetailGroup> groups = SlipperDetailsBuilder.Build(d, text);
            // The max heading is the max quality text plus a space and d.MaxQuality. For example,
            // a MaxQuality of 3 gives the text followed by " 3".
            tab.Add(DetailsView.Build(groups, text("stevethetroll_details_q1"),
                text("stevethetroll_details_qmax") + " " + d.MaxQuality));
            return tab;
        }

        // ---------------------------------------------------------------
        // Costume tab: same shape, one description per set, four qualities

        internal static VisualElement CostumeTab(Func<string, string> text,
            CostumeData d, Func<IModelScene> makeScene, ViewerSettings viewer)
        {
            VisualElement tab = new VisualElement { name = "stevethetroll-costume-tab" };
            tab.style.flexShrink = 0.0f;
            // d is read without a null check. Build only calls this when costume is non-null, and
            // any other caller must do the same. The max heading is fixed at quality 4.
            tab.Add(ModelViewportView.Build(d.SetName, CostumeModel, makeScene,
                viewer, text("stevethetroll_viewer_hint"),
                text("stevethetroll_viewer_reset"),
                text("stevethetroll_viewer_unavailable")));
            tab.Add(UiControls.Heading(d.SetName));
            tab.Add(UiControls.Note(d.SetDescription));
            tab.Add(DetailsView.Build(CostumeDetailsBuilder.Build(d, text),
                text("stevethetroll_details_q1"),
                text("stevethetroll_details_qmax") + " 4"));
            return tab;
        }

        // ---------------------------------------------------------------
        // Troll tab: one row per troll with its goal dropdown and go-farm button

        internal static VisualElement WorkTab(Func<string, string> text,
            IList<TrollInfo> trolls, Action<string, string> chosen,
            Action<string> goFarm)
        {
            VisualElement tab = new VisualElement { name = "stevethetroll-work-tab" };
            tab.style.flexShrink = 0.0f;
            tab.Add(UiControls.Heading(text("stevethetroll_focus_heading")));
            tab.Add(UiControls.Note(text("stevethetroll_focus_note")));

            // Build adds this tab only when a living troll exists, so this branch only matters for
            // direct callers.
            if (trolls == null || trolls.Count == 0)
            {
                tab.Add(UiControls.Note(text("stevethetroll_troll_none")));
                return tab;
            }

            // The empty header sits above the go-farm buttons. The farming header gets width -1 so
            // it stretches like the farming cells below it.
            tab.Add(Row(Cell(text("stevethetroll_troll_name"), NameWidth, true),
                Cell(text("stevethetroll_troll_doing"), StatusWidth, true),
                Cell(text("stevethetroll_focus_label"), FocusWidth, true),
                Cell("", GoWidth, true),
                Cell(text("stevethetroll_troll_farming"), -1.0f, true)));
            foreach (TrollInfo entry in trolls)
            {
                TrollInfo troll = entry;  // capture per closure
                // Status is a text key. The appended " *" marks a troll whose Loaded flag is
                // false, and the timed refresh builds the same string again.
                string doingText = text(entry.Status) + (entry.Loaded ? "" : " *");
                // The choices come from the troll's biome and its current focus, and the selection
                // is the normalized focus. On change, the normalized value is written into the
                // shared TrollInfo before the chosen callback runs, so the go-farm log afterwards
                // sees the new goal.
                Button dropdown = UiControls.Dropdown(
                    TrollFocus.ChoicesFor(entry.Biome, entry.Focus),
                    TrollFocus.Normalize(entry.Focus),
                    v => text(TrollFocus.KeyOf(v)),
                    v =>
                    {
                        string normalized = TrollFocus.Normalize(v);
                        UiLog.Verbose("MainMenuView: focus of " + troll.Shown(null) + " [" + troll.Id +
                            "] -> '" + normalized + "'");
                        troll.Focus = normalized;
                        if (chosen != null) chosen(troll.Id, normalized);
                    });
                dropdown.style.width = FocusWidth;
                dropdown.style.flexShrink = 0.0f;

                // The callback receives only the troll id; the current focus appears only in the
                // log line.
                Button go = UiControls.Button(text("stevethetroll_gofarm"), () =>
                {
                    UiLog.Verbose("MainMenuView: Go farm pressed for " + troll.Shown(null) +
                        " [" + troll.Id + "], focus '" + troll.Focus + "'");
                    if (goFarm != null) goFarm(troll.Id);
                }, neutral: false);
                go.style.width = GoWidth;
                go.style.flexShrink = 0.0f;

                Label doingCell = Cell(doingText, StatusWidth, false);
                Label farmCell = Cell(TrollFocus.Shown(entry.Farming, text), -1.0f, false);
                tab.Add(Row(Cell(entry.Shown(text), NameWidth, false), doingCell, dropdown, go, farmCell));

                // a one-second tick keeps state and current goal up to date
                doingCell.schedule.Execute(() =>
                {
                    // Runs every 1000 ms on doingCell's scheduler and reads the captured troll,
                    // not the values it had when the row was built. It writes a cell only when its
                    // text has changed.
                    string nowText = text(troll.Status) + (troll.Loaded ? "" : " *");
                    string nowFarm = TrollFocus.Shown(troll.Farming, text);
                    if (doingCell.text != nowText)
                    {
                        UiLog.Verbose("MainMenuView: " + troll.Shown(null) + " now '" + nowText + "'");
                        doingCell.text = nowText;
                    }

                    if (farmCell.text != nowFarm) farmCell.text = nowFarm;
                }).Every(1000);
            }

            tab.Add(UiControls.Note(text("stevethetroll_troll_lastseen_note")));
            return tab;
        }

        // ---------------------------------------------------------------
        // Trolls tab: the details of one troll, picked from a dropdown

        internal static VisualElement TrollsTab(Func<string, string> text,
            IList<TrollInfo> trolls, long nowTicks)
        {
            VisualElement tab = new VisualElement { name = "stevethetroll-trolls-tab" };
            tab.style.flexShrink = 0.0f;

            if (trolls == null || trolls.Count == 0)
            {
                tab.Add(UiControls.Note(text("stevethetroll_troll_none")));
                return tab;
            }

            // The dropdown values are ids, and the first troll in the list, dead or alive, is
            // picked first.
            List<string> ids = new List<string>();
            foreach (TrollInfo entry in trolls) ids.Add(entry.Id);
            VisualElement details = new VisualElement { name = "stevethetroll-troll-details" };
            details.style.flexShrink = 0.0f;
            string current = ids[0];
            // shownState is the picked troll's Encode() text joined with its Loaded flag, as
            // "True" or "False". A quiet rebuild that produces an equal string is skipped.
            // Starting at null makes the first build always run, even for a missing troll whose
            // state is "".
            string shownState = null;  // encoded choice + loaded, to skip rebuilds
            // The time since opening is added to nowTicks. A rebuild two minutes after opening
            // therefore measures the details from nowTicks plus two minutes of ticks.
            long opened = System.DateTime.UtcNow.Ticks;

            Action<string, bool> build = (id, quiet) =>
            {
                TrollInfo picked = null;
                foreach (TrollInfo entry in trolls)
                {
                    // There is no break, so with duplicate ids the last match is shown, while the
                    // dropdown label lookup below uses the first match.
                    if (entry.Id == id) picked = entry;
                }

                string state = picked != null ? picked.Encode() + picked.Loaded : "";
                // A manual pick (quiet false) always rebuilds. The 2 s timer rebuilds only when
                // the encoded state differs, and otherwise leaves the drawn details as they are.
                if (quiet && state == shownState) return;
                shownState = state;
                current = id;
                details.Clear();
                // Both column headings are empty, so these rows show no header text even when a
                // group has max values.
                details.Add(DetailsView.Build(
                    TrollDetailsBuilder.Build(picked, text,
                        nowTicks + (System.DateTime.UtcNow.Ticks - opened)), "", ""));
                if (!quiet)
                {
                    UiLog.Verbose("MainMenuView: troll details " +
                        (picked != null ? picked.ToString() : "none for " + id));
                }
            };

            // Used both by the dropdown and for the first pick, so the first troll's details are
            // drawn and logged before the tab is returned.
            Action<string> chose = id => build(id, false);

            // a 2 s tick rebuilds the details when the troll's state changed
            details.schedule.Execute(() => build(current, true)).Every(2000);

            tab.Add(UiControls.Row(text("stevethetroll_troll_pick"),
                UiControls.Dropdown(ids, ids[0],
                    id =>
                    {
                        foreach (TrollInfo entry in trolls)
                        {
                            if (entry.Id == id) return entry.Shown(text);
                        }

                        // Falls back to the raw id when no troll in the list matches.
                        return id;
                    }, chose)));
            tab.Add(details);
            chose(ids[0]);
            return tab;
        }

        // ---------------------------------------------------------------
        // One row of cells; header cells are dimmed

        private static VisualElement Row(params VisualElement[] cells)
        {
            VisualElement wrap = new VisualElement();
            wrap.style.flexDirection = FlexDirection.Row;
            wrap.style.alignItems = Align.Center;
            wrap.style.flexShrink = 0.0f;
            wrap.style.marginTop = 3.0f;
            wrap.style.marginBottom = 3.0f;
            foreach (VisualElement cell in cells)
            {
                wrap.Add(cell);
            }

            return wrap;
        }

        /// <summary>
        /// Header cells use size 18 in the dimmed colour; body cells use size 22 in normal text.
        /// Width -1 lets the cell grow into the space left over.
        /// </summary>
        private static Label Cell(string content, float width, bool header)
        {
            Label label = UiKit.Label(content, header ? 18 : 22,
                header ? UiKit.TextDim : UiKit.Text);
            label.style.whiteSpace = WhiteSpace.Normal;
            if (width >= 0.0f)
            {
                label.style.width = width;
                label.style.flexShrink = 0.0f;
            }
            else
            {
                label.style.flexGrow = 1.0f;
                label.style.flexShrink = 1.0f;
            }

            return label;
        }

        /// <summary>
        /// Hides every page except the one at index, and an index outside the array hides them all.
        /// </summary>
        private static void ShowTab(VisualElement[] tabs, int index)
        {
            for (int i = 0; i < tabs.Length; i++)
            {
                tabs[i].style.display = i == index ? DisplayStyle.Flex : DisplayStyle.None;
            }

            UiLog.Verbose("MainMenuView: tab " + index + " shown");
        }
    }
}

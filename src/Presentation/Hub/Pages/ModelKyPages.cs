/*
 * Builds the slipper and costume pages from their menu data. Each page has a hosted 3D viewport
 * section, a title section with the description, and then the detail groups drawn by Details. Each
 * page also writes the text it shows into a State string. With no data the slipper page keeps its
 * viewport, giving it no scene factory, and adds a note; the costume page returns before any
 * viewport, with state "locked" or "none".
 */
using System.Collections.Generic;
using System.Text;
using KydlCore.Common;
using KydlCore.Features.Hub.Contracts;
using SteveTheTroll.Presentation.Hub.ViewModels;
using SteveTheTroll.Ui;

namespace SteveTheTroll.Presentation.Hub.Pages
{
    /// <summary>
    /// The slipper and costume pages. Both have a 3D viewport and a details table
    /// (description, quality columns, stats).
    /// </summary>
    internal static class ModelKyPages
    {
        /// <summary>
        /// Each group gets a section titled with the group title, optional quality columns, then
        /// one value row per row; null groups add nothing. Every row, compared or not, goes into
        /// state as "label=value/max|".
        /// </summary>
        private static void Details(
            KyPage page,
            IList<DetailGroup> groups,
            string q1,
            string qMax,
            StringBuilder state)
        {
            if (groups == null)
            {
                return;
            }
            // Quality columns appear only in a group where some row differs at the
            // highest quality; only those rows get a value in the second column.
            foreach (DetailGroup group in groups)
            {
                KySection section = page.Section(group.Title);
                state.Append(group.Title).Append('|');
                // anyCompare is true when at least one row has HasMax; for rows with HasMax false,
                // true, false, the columns appear and only the second row gets its MaxValue, while
                // the others get "".
                bool anyCompare = false;
                foreach (DetailRow r in group.Rows)
                {
                    if (r.HasMax)
                    {
                        anyCompare = true;
                        break;
                    }
                }
                if (anyCompare)
                {
                    section.Columns(q1, qMax);
                }
                foreach (DetailRow row in group.Rows)
                {
                    section.Value(row.Label, row.Value, anyCompare && row.HasMax ? row.MaxValue : "");
                    state.Append(row.Label).Append('=').Append(row.Value).Append('/').Append(row.MaxValue).Append('|');
                }
            }
        }
        /// <summary>
        /// Builds the slipper page; the viewport and title come from SlipperMenuData, and the
        /// details from SlipperDetailsBuilder.
        /// </summary>
        internal static KyPage Slippers()
        {
            System.Func<string, string> text = k => Loc.T(k);
            ViewerSettings viewer = Registration.HubTabs.Viewer();
            SlipperData set = SlipperMenuData.Read();
            KyPage page = new KyPage();
            StringBuilder state = new StringBuilder("slippers|");
            // The 3D viewer is hosted in the page's first section.
            KySection viewport = page.Section("");
            // The viewport is hosted before the null check, so it exists even without data; the
            // scene factory is null then, and the title is "".
            viewport.Hosted(() => SteveTheTroll.Ui.ModelViewportView.Build(
                set != null ? set.Name : "", "slippers",
                set == null ? (System.Func<IModelScene>)null
                    : () => ViewerScene.Make(SlipperMenuData.MakeModel, viewer, 0, false),
                viewer,
                text("stevethetroll_viewer_hint"), text("stevethetroll_viewer_reset"), text("stevethetroll_viewer_unavailable")));
            if (set == null)
            {
                viewport.Note(text("stevethetroll_details_unavailable"));
                page.State = "none";
                return page;
            }
            page.Section(set.Name).Note(set.Description);
            state.Append(set.Name).Append('|').Append(set.Description).Append('|');
            // The second column header is the qmax text, a space and set.MaxQuality, e.g. "… 4"
            // when MaxQuality is 4.
            Details(page, SlipperDetailsBuilder.Build(set, text),
                text("stevethetroll_details_q1"),
                text("stevethetroll_details_qmax") + " " + set.MaxQuality,
                state);
            page.State = state.ToString();
            return page;
        }

        internal static KyPage Costume()
        {
            System.Func<string, string> text = k => Loc.T(k);
            ViewerSettings viewer = Registration.HubTabs.Viewer();
            CostumeData set = CostumeMenuData.Read();
            KyPage page = new KyPage();
            if (set == null)
            {
                // Without data, "locked" is chosen when both a local player and ObjectDB exist;
                // otherwise the page says the details are unavailable and State is "none".
                bool gated = Player.m_localPlayer != null && ObjectDB.instance != null;
                page.Section("").Note(text(gated ? "stevethetroll_costume_locked" : "stevethetroll_details_unavailable"));
                page.State = gated ? "locked" : "none";
                return page;
            }
            StringBuilder state = new StringBuilder("costume|");
            page.Section("").Hosted(() => SteveTheTroll.Ui.ModelViewportView.Build(
                set.SetName, "costume",
                () => ViewerScene.Make(CostumeMenuData.MakeModel, viewer, 1, true),
                viewer,
                text("stevethetroll_viewer_hint"), text("stevethetroll_viewer_reset"), text("stevethetroll_viewer_unavailable")));
            page.Section(set.SetName).Note(set.SetDescription);
            state.Append(set.SetName).Append('|').Append(set.SetDescription).Append('|');
            // Unlike the slipper page, the costume header always uses the fixed quality " 4"
            // instead of a value from the data.
            Details(page, Ui.CostumeDetailsBuilder.Build(set, text),
                text("stevethetroll_details_q1"),
                text("stevethetroll_details_qmax") + " 4",
                state);
            page.State = state.ToString();
            return page;
        }
    }
}

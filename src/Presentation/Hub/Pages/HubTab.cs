/*
 * Builds the Troll Hub page for the local player. The page shows a heading, then one card per
 * owned hub with its styled name, its flat distance from the player, an edit button and the living
 * trolls that resolve to it. It ends with one choice row per living troll for picking a hub or the
 * nearest one. A troll's choice is an int stored on its ZDO under "stt_hub_assign", and the ZDO is
 * found by scanning every Troll-prefab ZDO for a matching id. Picking a value takes ownership of
 * that ZDO, writes the int and refreshes the tab held in Tab.
 */
using System;
using System.Collections.Generic;
using System.Text;
using KydlCore.Common;
using KydlCore.Features.Hub.Contracts;
using SteveTheTroll.Features.Hubs.Infrastructure;
using SteveTheTroll.Features.Trolls.Registry.Infrastructure;
using SteveTheTroll.Ui;

namespace SteveTheTroll.Presentation.Hub.Pages
{
    /// <summary>
    /// The Troll Hub tab: the player's hubs, each with its own settings, and the trolls'
    /// assignment to a hub (or the nearest one).
    /// </summary>
    internal static class HubTab
    {
        /// <summary>The registered tab - refreshed after an assignment.</summary>
        internal static KyTab Tab;

        /// <summary>
        /// Each exit sets page.State: "noplayer", "off" or "none|…" for the early returns, which
        /// add nothing after the heading section, and otherwise a string of every hub, troll and
        /// choice shown.
        /// </summary>
        internal static KyPage Build()
        {
            KyPage page = new KyPage();
            KySection info = page.Section(Loc.T("stevethetroll_hub_tab_heading"));
            info.Note(Loc.T("stevethetroll_hub_tab_note"));

            Player player = Player.m_localPlayer;
            if (player == null)
            {
                page.State = "noplayer";
                return page;
            }
            if (!Configuration.ModSettings.HubsOn)
            {
                info.Note(Loc.T("stevethetroll_hub_tab_hubs_off"));
                page.State = "off";
                return page;
            }

            StringBuilder state = new StringBuilder("hubs|");
            List<HubInfo> hubs = HubRegistry.Own(player.GetPlayerID());
            // The count note gets two arguments: the number of owned hubs and the fixed string
            // "10".
            info.Note(Loc.T("stevethetroll_hub_tab_count", hubs.Count.ToString(), "10"));

            if (hubs.Count == 0)
            {
                // With no hubs the note depends on whether hub placement is unlocked, and the
                // unlock flag goes into State, e.g. "none|True", so locked and unlocked give
                // different states.
                info.Note(Loc.T(HubPlacement.Unlocked(player) ? "stevethetroll_hub_tab_none" : "stevethetroll_hub_tab_locked"));
                page.State = "none|" + HubPlacement.Unlocked(player);
                return page;
            }

            // Which trolls sit at which hub - so each card can say who is there.
            List<TrollInfo> trolls = TrollRegistry.Trolls();
            // Maps a hub Number to the display names of the living trolls that resolve to it; a
            // hub without an entry has no trolls.
            Dictionary<int, List<string>> tenants = new Dictionary<int, List<string>>();
            foreach (TrollInfo troll in trolls)
            {
                // A positive DiedTicks marks a dead troll, and dead trolls are left out of both
                // the cards and the assignment rows.
                if (troll.DiedTicks > 0)
                {
                    continue;
                }
                // The hub comes from the player id, the troll's stored position and its assigned
                // number (0 = nearest); a null result leaves the troll out of every card.
                HubInfo assigned = HubRegistry.For(player.GetPlayerID(),
                    new UnityEngine.Vector3(troll.X, troll.Y, troll.Z), Assigned(troll));
                if (assigned != null)
                {
                    if (!tenants.TryGetValue(assigned.Number, out List<string> names))
                    {
                        tenants[assigned.Number] = names = new List<string>();
                    }
                    names.Add(troll.Shown(k => Loc.T(k)));
                }
            }

            KySection catalog = page.Section("");
            foreach (HubInfo hub in hubs)
            {
                // h is captured by the edit button's lambda, which opens the sign menu for this
                // hub.
                HubInfo h = hub;
                string styled = Styled(h);
                // Each hub is its own headerless one-row table: the rich-text name, the distance
                // rounded to whole units by the "0" format, and the edit button.
                catalog.Table(new string[0],
                    new[]
                    {
                        (IList<KyCell>)new List<KyCell>
                        {
                            // The hub's name, rendered like its sign in the world.
                            KyCell.Rich(styled),
                            KyCell.Label(Loc.T("stevethetroll_hub_tab_where",
                                HubGeometry.Flat(h.Pos - player.transform.position).ToString("0"))),
                            KyCell.Button("✎", () => HubSignMenu.Open(h)),
                        },
                    });
                // Joins the tenant names with ", ", or falls back to the no-trolls text when the
                // hub has no entry in tenants.
                string line = Loc.T("stevethetroll_hub_tab_trolls") + ": "
                    + (tenants.TryGetValue(h.Number, out List<string> names)
                        ? string.Join(", ", names.ToArray()) : Loc.T("stevethetroll_hub_tab_no_trolls"));
                catalog.Note(line);
                // Adds "number:styled:line|" per hub to State, so a renamed, restyled or
                // re-tenanted hub changes it.
                state.Append(h.Number).Append(':').Append(styled).Append(':').Append(line).Append('|');
            }

            // Assignment: one row per living troll, choosing a hub or the nearest one.
            KySection assign = page.Section(Loc.T("stevethetroll_hub_tab_assign"));
            // Choice values are hub numbers as strings, and "0", the nearest hub, always comes
            // first.
            List<KyChoice> choices = new List<KyChoice>
            {
                new KyChoice("0", Loc.T("stevethetroll_hub_tab_auto")),
            };
            foreach (HubInfo h in hubs)
            {
                choices.Add(new KyChoice(h.Number.ToString(), HubRegistry.NameOf(h.Zdo, h.Number)));
            }
            foreach (TrollInfo troll in trolls)
            {
                if (troll.DiedTicks > 0)
                {
                    continue;
                }
                TrollInfo t = troll;
                // A troll whose ZDO can't be found reads as 0 and so shows the nearest-hub choice.
                int current = Assigned(t);
                string value = current.ToString();
                // The selected value string is parsed back to an int and passed to Assign.
                assign.Choice(t.Shown(k => Loc.T(k)), choices, value, o => Assign(t, int.Parse(o)));
                state.Append(t.Id).Append('=').Append(value).Append('|');
            }
            // Choice texts hold the hub names, so renaming a hub changes State even if no
            // assignment moved.
            foreach (KyChoice c in choices)
            {
                state.Append(c.Text).Append(',');
            }
            page.State = state.ToString();
            ModLog.Verbose($"{nameof(HubTab)}: page built, {hubs.Count} hub(s), {trolls.Count} troll(s)");
            return page;
        }

        /// <summary>
        /// Reads the hub's style string from its ZDO key "stt_hub_style" (empty without a ZDO),
        /// parses it and renders the hub name in that style.
        /// </summary>
        private static string Styled(HubInfo h) =>
            SignStyle.Parse(h.Zdo != null ? h.Zdo.GetString("stt_hub_style", "") : "", null).RenderForUi(h.Name);

        /// <summary>The troll's own ZDO, looked up by its persisted id (stt_id).</summary>
        private static ZDO ZdoOf(TrollInfo t)
        {
            // Lookups made before the ZDO manager exists, or for a row without an id, yield null.
            if (ZDOMan.instance == null || string.IsNullOrEmpty(t.Id))
            {
                return null;
            }
            // GetAllZDOsWithPrefabIterative adds to found piece by piece, advancing cursor, and
            // returns true when it is done; the empty loop calls it until then, at most 10001
            // times.
            List<ZDO> found = new List<ZDO>();
            int cursor = 0;
            for (int guard = 0; guard <= 10000 && !ZDOMan.instance.GetAllZDOsWithPrefabIterative("Troll", found, ref cursor); guard++)
            {
            }
            // Returns the first Troll ZDO whose id key equals t.Id, or null when none matches.
            return found.Find(z => z.GetString(TrollRegistry.IdKey, "") == t.Id);
        }

        /// <summary>A troll's assigned hub number, 0 = the nearest.</summary>
        private static int Assigned(TrollInfo t)
        {
            ZDO zdo = ZdoOf(t);
            // A missing ZDO and a missing key both read as 0, the nearest hub.
            return zdo == null ? 0 : zdo.GetInt("stt_hub_assign", 0);
        }

        /// <summary>Assigns a troll to a hub (0 = the nearest one). Loaded trolls are
        /// taken over through their view.</summary>
        private static void Assign(TrollInfo t, int number)
        {
            // Every call repeats the full ZDO scan done in ZdoOf.
            ZDO zdo = ZdoOf(t);
            if (zdo == null)
            {
                ModLog.Warn($"{nameof(HubTab)}: troll {t.Id} is not known to the world - cannot assign");
                return;
            }
            // A loaded troll takes ownership through its view; otherwise the ZDO's owner is set to
            // this session directly, so the Set below is made as owner either way.
            ZNetView view = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
            if (view != null)
            {
                view.ClaimOwnership();
            }
            else
            {
                zdo.SetOwner(ZDOMan.GetSessionID());
            }
            zdo.Set("stt_hub_assign", number);
            ModLog.Info($"{nameof(HubTab)}: {t.Shown(null)} now uses "
                + (number == 0 ? "the nearest hub" : "HUB " + number.ToString()));
            // Tab is null until the hub page has been added and again after it is removed;
            // otherwise it is refreshed so the page shows the new assignment.
            if (Tab != null)
            {
                Tab.Refresh();
            }
        }
    }
}

/*
 * Builds two hub tabs from TrollRegistry.Trolls(): a "my trolls" table with follow and kill
 * buttons wired to TrollCommands, and a work table with a focus drop-down and a go-farm button
 * wired to SlipperMenuData. Both return the same "none" page when no troll is alive, but once one
 * is alive, dead trolls are listed too. Each tab writes the values its rows show into page.State,
 * so the hub re-renders when any of those values change. Every button and drop-down callback
 * captures its own row, so it acts on that troll's id.
 */
using System;
using System.Collections.Generic;
using System.Text;
using KydlCore.Common;
using KydlCore.Features.Hub.Contracts;
using SteveTheTroll.Features.Trolls.Registry.Infrastructure;
using SteveTheTroll.Presentation.Hub.Commands;
using SteveTheTroll.Presentation.Hub.ViewModels;
using SteveTheTroll.Ui;

namespace SteveTheTroll.Presentation.Hub.Pages;

/// <summary>
/// The "my trolls" tab and the "what is my troll doing" tab. Each row's data is encoded into the page's state, so a change re-renders the tab.
/// </summary>
internal static class TrollListKyPages
{

    /// <summary>True when at least one troll has not died.</summary>
    private static bool AnyLiving(IList<TrollInfo> trolls)
    {
        // A null list is treated like an empty one: no living troll.
        if (trolls == null)
        {
            return false;
        }
        foreach (var troll in trolls)
        {
            // A DiedTicks of zero or less means the troll has not died.
            if (troll.DiedTicks <= 0)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>A page that only says no trolls have spawned.</summary>
    private static KyPage None(Func<string, string> text)
    {
        // A fixed state, so the page stays the same until a troll becomes alive.
        var page = new KyPage { State = "none" };
        page.Section("").Note(text("stevethetroll_troll_none"));
        return page;
    }

    /// <summary>The player's trolls, with follow and kill buttons.</summary>
    internal static KyPage MyTrolls()
    {
        Func<string, string> text = key => Loc.T(key);
        List<TrollInfo> trolls = TrollRegistry.Trolls();
        // Only when every troll is dead, or there are none, is the none page shown.
        if (!AnyLiving(trolls))
        {
            return None(text);
        }
        // One set of actions is shared by all rows' buttons.
        TrollActions actions = TrollCommands.Actions();

        var page = new KyPage();
        var section = page.Section(text("stevethetroll_mytrolls_heading"));
        section.Note(text("stevethetroll_mytrolls_note"));

        var rows = new List<IList<KyCell>>();
        var state = new StringBuilder();
        foreach (TrollInfo troll in trolls)
        {
            TrollInfo shownRow = troll;
            bool dead = shownRow.DiedTicks > 0;
            // Each row adds id, 'o' when living or 'x' when dead, and '|', e.g. "a1o|b2x|". The
            // distance is not in the state, so a change of distance alone does not change it.
            state.Append(shownRow.Id).Append(dead ? 'x' : 'o').Append('|');

            // Without a Distance action the value is -1, the same value Distance returns for an
            // unknown troll.
            float distance = actions != null && actions.Distance != null ? actions.Distance(shownRow.Id) : -1f;
            var cells = new List<KyCell>
            {
                KyCell.Label(shownRow.Shown(text)),
                KyCell.Label(MyTrollsTab.DistanceText(distance)),
            };
            // A dead row gets one label instead of two buttons, so it has three cells where a
            // living row has four.
            if (dead)
            {
                cells.Add(KyCell.Label(text("stevethetroll_mytrolls_dead")));
            }
            else
            {
                cells.Add(KyCell.Button(text("stevethetroll_follow"), () =>
                {
                    if (actions != null && actions.Follow != null)
                    {
                        actions.Follow(shownRow.Id);
                    }
                }));
                // The kill only runs after the player confirms a prompt that names the troll.
                cells.Add(KyCell.Button(text("stevethetroll_kill"), () =>
                {
                    if (actions != null && actions.Kill != null)
                    {
                        actions.Kill(shownRow.Id);
                    }
                }).Confirm(string.Format(text("stevethetroll_kill_confirm"), shownRow.Shown(text)), text("stevethetroll_yes"), text("stevethetroll_no")));
            }
            rows.Add(cells);
        }
        // Headers are given only for the name and distance columns.
        section.Table(new[] { text("stevethetroll_troll_name"), text("stevethetroll_troll_distance") }, rows);
        // The state is set only after every row has been added to it.
        page.State = state.ToString();
        return page;
    }

    /// <summary>One row per troll: name, its doing, the focus drop-down, the go-farm button and what it farms.</summary>
    internal static KyPage Work()
    {
        Func<string, string> text = key => Loc.T(key);
        List<TrollInfo> trolls = TrollRegistry.Trolls();
        if (!AnyLiving(trolls))
        {
            return None(text);
        }

        var page = new KyPage();
        var section = page.Section(text("stevethetroll_focus_heading"));
        section.Note(text("stevethetroll_focus_note"));

        var rows = new List<IList<KyCell>>();
        var state = new StringBuilder();
        foreach (TrollInfo troll in trolls)
        {
            TrollInfo shownRow = troll;
            // The focus values offered depend on the troll's biome and its current focus.
            List<string> values = TrollFocus.ChoicesFor(shownRow.Biome, shownRow.Focus);
            // Normalizing makes the stored focus match one of the drop-down values.
            string current = TrollFocus.Normalize(shownRow.Focus);
            var choices = new List<KyChoice>();
            foreach (string value in values)
            {
                // The value is stored as is; only the label is localized through the value's key.
                choices.Add(new KyChoice(value, text(TrollFocus.KeyOf(value))));
            }
            // State holds id, current focus, how many choices there are, status, loaded mark and
            // what it farms; a change to any of them re-renders the tab.
            state.Append(shownRow.Id).Append(':').Append(current).Append(':').Append(values.Count)
                .Append(':').Append(shownRow.Status).Append(':').Append(shownRow.Loaded ? 'l' : 'u')
                .Append(':').Append(TrollFocus.Shown(shownRow.Farming, text)).Append('|');
            // A " *" after the doing marks a troll that is not loaded. A picked focus is
            // normalized before it is handed on.
            rows.Add(new List<KyCell>
            {
                KyCell.Label(shownRow.Shown(text)),
                KyCell.Label(text(shownRow.Status) + (shownRow.Loaded ? "" : " *")),
                KyCell.Drop(choices, current, value => SlipperMenuData.FocusChosen(shownRow.Id, TrollFocus.Normalize(value))),
                KyCell.Button(text("stevethetroll_gofarm"), () => SlipperMenuData.GoFarm(shownRow.Id)),
                KyCell.Label(TrollFocus.Shown(shownRow.Farming, text)),
            });
        }
        // The go-farm column has an empty header.
        section.Table(new[] { text("stevethetroll_troll_name"), text("stevethetroll_troll_doing"), text("stevethetroll_focus_label"), "", text("stevethetroll_troll_farming") }, rows);
        section.Note(text("stevethetroll_troll_lastseen_note"));
        page.State = state.ToString();
        return page;
    }
}

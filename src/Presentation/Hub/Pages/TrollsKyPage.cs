/*
 * Builds the trolls tab: a drop-down of every troll in the registry, dead ones included, and the
 * details of the picked one. When no troll is alive, only a note with the fixed state "none" is
 * shown. The picked id lives in the static _picked field, so it survives rebuilds. When that id is
 * no longer in the list, the first troll is picked.
 */
using System;
using System.Collections.Generic;
using KydlCore.Common;
using KydlCore.Features.Hub.Contracts;
using SteveTheTroll.Features.Trolls.Registry.Infrastructure;
using SteveTheTroll.Ui;

namespace SteveTheTroll.Presentation.Hub.Pages;

/// <summary>The trolls tab: a drop-down of every troll the world remembers, then the picked one's details. The picked index is remembered across rebuilds.</summary>
internal static class TrollsKyPage
{

    /// <summary>The page model.</summary>
    internal static KyPage Build()
    {
        var page = new KyPage();
        List<TrollInfo> trolls = TrollRegistry.Trolls();
        // Same test as elsewhere: a DiedTicks of zero or less means living.
        bool any = false;
        if (trolls != null)
        {
            foreach (TrollInfo t in trolls)
            {
                if (t.DiedTicks <= 0)
                {
                    any = true;
                    break;
                }
            }
        }
        if (!any)
        {
            page.Section("").Note(Loc.T("stevethetroll_troll_none"));
            page.State = "none";
            return page;
        }

        Func<string, string> text = key => Loc.T(key);

        TrollInfo picked = null;
        var choices = new List<KyChoice>();
        foreach (TrollInfo troll in trolls)
        {
            choices.Add(new KyChoice(troll.Id, troll.Shown(text)));
            if (troll.Id == _picked)
            {
                picked = troll;
            }
        }
        if (picked == null)
        {
            // The first troll may be a dead one, since the list is not filtered.
            picked = trolls[0];
            _picked = picked.Id;
        }

        KySection pickSection = page.Section("");
        // Picking only stores the id; the next Build shows that troll.
        pickSection.Choice(text("stevethetroll_troll_pick"), choices, picked.Id, id => _picked = id);

        // The current UTC ticks go to the details builder on every build.
        List<DetailGroup> groups = TrollDetailsBuilder.Build(picked, text, DateTime.UtcNow.Ticks);
        foreach (DetailGroup group in groups)
        {
            KySection section = page.Section(group.Title);
            foreach (DetailRow row in group.Rows)
            {
                section.Value(row.Label, row.Value, row.MaxValue);
            }
        }

        // The state joins the picked id, its encoded data, its loaded flag and the troll count, so
        // any change to one of them re-renders the tab.
        page.State = picked.Id + "|" + picked.Encode() + picked.Loaded + "|" + choices.Count;
        return page;
    }

    /// <summary>The id of the troll shown, remembered across rebuilds.</summary>
    private static string _picked = "";
}

/*
 * Decides whether a collider belongs to a plain rock and builds a readable label for it. The
 * owning object is found first, then item names from every reachable drop table are pooled into
 * one list, and the verdict comes from passing the prefab name, a rock flag and that list to
 * StuckRules.IsPlainRock.
 */
using System.Collections.Generic;
using SteveTheTroll.Features.Trolls.Recovery.Domain;
using UnityEngine;

namespace SteveTheTroll.Features.Trolls.Recovery.Infrastructure
{
    // Adapter: "is this collider a plain rock" against the live engine. The owner is the
    // nearest MineRock5, MineRock or Destructible parent. Known drops are gathered from the
    // rock components' drop tables, the Destructible's DropOnDestroyed, and the drop tables
    // of its spawn-when-destroyed prefab; the decision itself is StuckRules.IsPlainRock.
    internal static class PlainRocks
    {
        /// <summary>
        /// Returns false with an empty label when the collider is null or has no rock or
        /// destructible parent; otherwise the label is filled whatever the verdict.
        /// </summary>
        internal static bool Is(Collider c, out string what)
        {
            what = "";
            if (c == null)
                return false;

            var rock5 = c.GetComponentInParent<MineRock5>();
            var rock1 = c.GetComponentInParent<MineRock>();
            var destructible = c.GetComponentInParent<Destructible>();
            // If a collider has several of these parents, MineRock5 wins over MineRock, which wins
            // over Destructible, yet drops are still gathered from every one found.
            var owner = rock5 != null ? rock5.gameObject
                      : rock1 != null ? rock1.gameObject
                      : destructible != null ? destructible.gameObject : null;
            if (owner == null)
                return false;

            var drops = new List<string>();
            Collect(rock5 != null ? rock5.m_dropItems : null, drops);
            Collect(rock1 != null ? rock1.m_dropItems : null, drops);
            if (destructible != null)
            {
                var drop = destructible.GetComponent<DropOnDestroyed>();
                Collect(drop != null ? drop.m_dropWhenDestroyed : null, drops);
                // The prefab spawned on destruction also contributes its DropOnDestroyed and
                // MineRock5 tables.
                if (destructible.m_spawnWhenDestroyed != null)
                {
                    var spawn = destructible.m_spawnWhenDestroyed.GetComponent<DropOnDestroyed>();
                    Collect(spawn != null ? spawn.m_dropWhenDestroyed : null, drops);
                    var spawnRock = destructible.m_spawnWhenDestroyed.GetComponent<MineRock5>();
                    Collect(spawnRock != null ? spawnRock.m_dropItems : null, drops);
                }
            }

            var name = Utils.GetPrefabName(owner);
            // The flag is true only when a MineRock5 or MineRock parent exists, so a lone
            // Destructible passes false.
            var plain = StuckRules.IsPlainRock(name, rock5 != null || rock1 != null, drops);
            what = name + (drops.Count > 0 ? " (drops " + string.Join(", ", drops.ToArray()) + ")" : " (no drops known)");
            return plain;
        }

        private static void Collect(DropTable table, List<string> into)
        {
            if (table == null || table.m_drops == null)
                return;
            // Names keep first-seen order without duplicates; entries with no item are skipped.
            foreach (var d in table.m_drops)
                if (d.m_item != null && !into.Contains(d.m_item.name))
                    into.Add(d.m_item.name);
        }
    }
}

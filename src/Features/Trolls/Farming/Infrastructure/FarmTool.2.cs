/*
 * Chooses the melee item a farming troll swings and handles having none. For picks a swing type
 * from the target, and Pick asks TrollWeapons for a matching item and caches it in _last. Wait
 * handles the no-tool case. On its first call it asks the game once for default items. After that
 * it keeps returning true until the timer started on that first call reaches 15 seconds. Found
 * resets the timer to not running.
 */
using KydlCore.Common;
using SteveTheTroll.Features.Trolls.Combat.Infrastructure;
using SteveTheTroll.Features.Trolls.Taming.Infrastructure;
using System.Text;
using UnityEngine;

namespace SteveTheTroll.Features.Trolls.Farming.Infrastructure
{
    // Which melee item a farming swing uses, and what to do when there
    // is none: ask the game once for the default items, then wait a
    // while before farming stops.
    internal sealed class FarmTool
    {
        // How long a troll with no tool waits before it stops farming.
        const float GiveUpNoWeaponSeconds = 15f;

        readonly Component _troll;
        /// <summary>
        /// The most recent non-null pick. For falls back to it when there is no target.
        /// </summary>
        ItemDrop.ItemData _last;
        /// <summary>
        /// Never reset in this class, so default items are asked for at most once per FarmTool.
        /// </summary>
        bool _triedDefaults;
        /// <summary>
        /// -1 means the no-tool timer is not running. Wait starts it on its first call.
        /// </summary>
        float _noWeaponSince = -1f;

        internal FarmTool(Component troll)
        {
            _troll = troll;
        }

        // Per swing, picking by the target: a standing tree gets a
        // horizontal swing, anything else a vertical one. Without a
        // target, the last item picked.
        internal ItemDrop.ItemData For(Humanoid me, GameObject target)
        {
            if (target == null)
            {
                // With no target and nothing picked yet, Pick runs with low=false and asks for a
                // horizontal swing.
                return _last ?? Pick(me, false);
            }
            bool standing = target.GetComponent<TreeBase>() != null;
            return Pick(me, !standing);
        }

        // A tool is found again: the no-tool timer starts over.
        internal void Found()
        {
            _noWeaponSince = -1f;
        }

        ItemDrop.ItemData Pick(Humanoid me, bool low)
        {
            Attack.AttackType want = low ? Attack.AttackType.Vertical : Attack.AttackType.Horizontal;
            ItemDrop.ItemData item = TrollWeapons.Pick(me, want, true);
            // Only a change of item is logged, so repeated swings with the same tool add no log
            // lines.
            if (item != null && item != _last)
            {
                _last = item;
                ModLog.Verbose("TrollFarmer: " + TrollTaming.Tag(_troll) + " swings " + item.m_shared.m_name + " (" + item.m_shared.m_attack.m_attackType.ToString() + ", wanted " + want.ToString() + " for a " + (low ? "low target" : "standing tree") + ")");
            }
            return item;
        }

        internal bool Wait(Humanoid me)
        {
            if (_noWeaponSince < 0f)
            {
                _noWeaponSince = Time.time;
            }

            if (!_triedDefaults)
            {
                _triedDefaults = true;
                StringBuilder left = new StringBuilder();
                foreach (ItemDrop.ItemData o in me.GetInventory().GetAllItems())
                {
                    left.Append(o.m_shared.m_name).Append(" (chop ").Append(o.m_shared.m_damages.m_chop.ToString("F0")).Append(", pickaxe ").Append(o.m_shared.m_damages.m_pickaxe.ToString("F0")).Append(", attack ").Append(o.m_shared.m_attack != null ? o.m_shared.m_attack.m_attackType.ToString() : "none").Append("); ");
                }
                ModLog.Warn("TrollFarmer: " + TrollTaming.Tag(_troll) + " has no melee item with chop / pickaxe damage - carries: " + (left.Length > 0 ? left.ToString() : "nothing") + " - asks the game for its default items");
                try
                {
                    // A failure here is logged by exception type and does not stop the check
                    // below.
                    me.GiveDefaultItems();
                }
                catch (System.Exception ex)
                {
                    ModLog.Warn("TrollFarmer: " + TrollTaming.Tag(_troll) + " GiveDefaultItems failed: " + ex.GetType().Name);
                }
                // Vertical is tried before horizontal, and either one counts as a usable tool.
                ItemDrop.ItemData tool = TrollWeapons.Pick(me, Attack.AttackType.Vertical, true) ?? TrollWeapons.Pick(me, Attack.AttackType.Horizontal, true);
                if (tool != null)
                {
                    ModLog.Info("TrollFarmer: " + TrollTaming.Tag(_troll) + " default items gave it " + tool.m_shared.m_name + " - a usable farming tool");
                }
                else
                {
                    ModLog.Warn("TrollFarmer: " + TrollTaming.Tag(_troll) + " default items gave it no usable farming tool - waits up to " + GiveUpNoWeaponSeconds.ToString("0") + " s");
                }
                // The first call returns true whatever the defaults gave, so farming is never
                // stopped on it.
                return _triedDefaults;
            }

            // Later calls return false once 15 seconds have passed since the timer started. For
            // example, with the timer started at t=100, a call at t=114 keeps farming and a call
            // at t=115 stops it.
            bool keep = Time.time - _noWeaponSince < GiveUpNoWeaponSeconds;
            if (!keep)
            {
                ModLog.Warn("TrollFarmer: " + TrollTaming.Tag(_troll) + " still has no tool after " + GiveUpNoWeaponSeconds.ToString("0") + " s - stops farming (tries again later)");
            }
            return keep;
        }
    }
}

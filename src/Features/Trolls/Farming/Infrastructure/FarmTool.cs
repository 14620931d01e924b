/*
 * Picks the weapon a troll swings at a farming target, asking for a vertical attack for anything
 * without TreeBase and a horizontal one for trees. The last pick is remembered for calls that have
 * no target. Wait is used while no tool is found: on the first call it logs the inventory, asks
 * the game for default items and returns true, and later calls return true for 15 s after the wait
 * began. Found clears the wait timer. _triedDefaults is never reset, so default items are
 * requested only once per instance.
 */
using System.Text;
using HarmonyLib;
using KydlCore.Common;
using SteveTheTroll.Features.Trolls.Combat.Infrastructure;
using SteveTheTroll.Features.Trolls.Taming.Infrastructure;
using UnityEngine;

namespace SteveTheTroll.Features.Trolls.Farming.Infrastructure;

// Which weapon a troll chops, mines or forages with, and the give-up for having none.
internal sealed class FarmTool
{
    private const float GiveUpNoWeaponSeconds = 15f;
    private readonly Component _troll;
    private ItemDrop.ItemData _last;
    private bool _triedDefaults;
    /// <summary>
    /// A value of -1 means no wait is running. Otherwise it holds the Time.time at which the first
    /// Wait call happened.
    /// </summary>
    private float _noWeaponSince = -1f;

    internal FarmTool(Component troll)
    {
        _troll = troll;
    }

    // A target without TreeBase counts as low; with no target the last pick is kept.
    internal ItemDrop.ItemData For(Humanoid me, GameObject target)
    {
        // With no target and no earlier pick, the first call falls back to a horizontal pick, the
        // same as for a standing tree.
        return target != null ? Pick(me, target.GetComponent<TreeBase>() == null) : _last ?? Pick(me, false);
    }

    internal void Found()
    {
        // This restarts the 15 s window for the next stretch without a tool.
        _noWeaponSince = -1f;
    }

    private ItemDrop.ItemData Pick(Humanoid me, bool low)
    {
        Attack.AttackType kind = low ? Attack.AttackType.Vertical : Attack.AttackType.Horizontal;
        ItemDrop.ItemData weapon = TrollWeapons.Pick(me, kind, true);
        // A null result leaves _last untouched, so a later call without a target can still return
        // an older weapon.
        if (weapon != null && weapon != _last)
        {
            _last = weapon;
            ModLog.Verbose("TrollFarmer: " + TrollTaming.Tag(_troll) + " swings " + weapon.m_shared.m_name + " (" +
                           weapon.m_shared.m_attack.m_attackType + ", wanted " + kind + " for a " +
                           (low ? "low target" : "standing tree") + ")");
        }

        return weapon;
    }

    internal bool Wait(Humanoid me)
    {
        if (_noWeaponSince < 0f) { _noWeaponSince = Time.time; }
        if (!_triedDefaults)
        {
            // The flag is set before the attempt, so a GiveDefaultItems call that throws is not
            // retried.
            _triedDefaults = true;
            StringBuilder carried = new();
            foreach (ItemDrop.ItemData v in me.GetInventory().GetAllItems())
            {
                carried.Append(v.m_shared.m_name).Append(" (chop ")
                    .Append(v.m_shared.m_damages.m_chop.ToString("F0")).Append(", pickaxe ")
                    .Append(v.m_shared.m_damages.m_pickaxe.ToString("F0")).Append(", attack ")
                    .Append(v.m_shared.m_attack != null ? v.m_shared.m_attack.m_attackType.ToString() : "none")
                    .Append("); ");
            }

            ModLog.Warn("TrollFarmer: " + TrollTaming.Tag(_troll) +
                        " has no melee item with chop / pickaxe damage - carries: " +
                        (carried.Length > 0 ? carried.ToString() : "nothing") +
                        " - asks the game for its default items");
            // Any exception is logged by type name only, and the weapon is then checked again as
            // usual.
            try { me.GiveDefaultItems(); }
            catch (System.Exception e)
            {
                ModLog.Warn(
                    "TrollFarmer: " + TrollTaming.Tag(_troll) + " GiveDefaultItems failed: " + e.GetType().Name);
            }

            // The vertical attack is tried first and the horizontal one only as a fallback.
            ItemDrop.ItemData now = TrollWeapons.Pick(me, Attack.AttackType.Vertical, true) ??
                                    TrollWeapons.Pick(me, Attack.AttackType.Horizontal, true);
            if (now != null)
            {
                ModLog.Info("TrollFarmer: " + TrollTaming.Tag(_troll) + " default items gave it " +
                            now.m_shared.m_name + " - a usable farming tool");
            }
            else
            {
                ModLog.Warn("TrollFarmer: " + TrollTaming.Tag(_troll) +
                            " default items gave it no usable farming tool - waits up to " +
                            GiveUpNoWeaponSeconds.ToString("0") + " s");
            }

            // This is always true, so the first call always asks the caller to wait, whether or
            // not a tool turned up.
            return _triedDefaults;
        }

        // For example, if the wait began at t=100, calls at 114.9 return true and calls at 115
        // return false. The timer keeps running after that, so every call returns false until
        // Found is called.
        bool wait = Time.time - _noWeaponSince < GiveUpNoWeaponSeconds;
        if (!wait)
        {
            ModLog.Warn("TrollFarmer: " + TrollTaming.Tag(_troll) + " still has no tool after " +
                        GiveUpNoWeaponSeconds.ToString("0") + " s - stops farming (tries again later)");
        }

        return wait;
    }
}

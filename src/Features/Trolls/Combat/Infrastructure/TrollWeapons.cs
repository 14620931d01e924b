using SteveTheTroll.Features.Trolls.Contracts;
using SteveTheTroll.Features.Trolls.Taming.Infrastructure;
using KydlCore.Common;
using UnityEngine;

namespace SteveTheTroll.Features.Trolls.Combat.Infrastructure
{
    /// <summary>
    /// Weapon handling for trolls - the search runs over the whole inventory, not only the equipped item.
    /// </summary>
    internal static class TrollWeapons
    {
        /// <summary>
        /// Best weapon of a humanoid for an attack type: items without an attack are skipped, with tool only those with chop or pickaxe damage, projectile types never. The wanted type wins; otherwise a melee swing is preferred.
        /// </summary>
        internal static ItemDrop.ItemData Pick(Humanoid me, Attack.AttackType want, bool tool = false)
        {
            ItemDrop.ItemData best = null;
            if (me == null) return null;
            foreach (var item in me.GetInventory().GetAllItems())
            {
                var shared = item.m_shared;
                // Items without an attack are skipped. In tool mode, items with no chop or pickaxe
                // damage are skipped too.
                if (shared.m_attack == null || tool && shared.m_damages.m_chop + shared.m_damages.m_pickaxe <= 0f) continue;
                var type = shared.m_attack.m_attackType;
                switch (type)
                {
                    case Attack.AttackType.Projectile:
                    case Attack.AttackType.TriggerProjectile: continue;
                }
                // An item of the wanted type replaces anything before it, so the last match in the
                // inventory wins. Until a wanted match is found, any melee swing replaces the
                // current pick.
                if (best == null || type == want || best.m_shared.m_attack.m_attackType != want && (type == Attack.AttackType.Horizontal || type == Attack.AttackType.Vertical)) best = item;
            }
            return best;
        }
        internal static bool HasClub(Humanoid me)
        {
            if (me == null) return false;
            foreach (var item in me.GetInventory().GetAllItems())
                if (item.m_dropPrefab != null && item.m_dropPrefab.name.StartsWith("troll_log")) return true;
            return false;
        }
    }

    /// <summary>
    /// ITrollCombat through Valheim's Humanoid.
    /// </summary>
    internal sealed class ValheimTrollCombat : ITrollCombat
    {
        private readonly Humanoid _me;
        internal ValheimTrollCombat(Humanoid me) { _me = me; }
        public bool InAttack { get { return _me.InAttack(); } }
        public bool IsStaggering { get { return _me.IsStaggering(); } }
        public bool IsDead { get { return _me == null || _me.IsDead(); } }

        /// <summary>
        /// One swing at a target - a low swing wants a vertical attack, a high one a horizontal, both with tool damage first; falls back to the other type with any weapon.
        /// </summary>
        public bool SwingAt(GameObject target, bool low)
        {
            if (target == null) return false;
            // The first try wants tool damage and the matching swing type. The fallback takes any
            // weapon and prefers the other swing type.
            var weapon = TrollWeapons.Pick(_me, low ? Attack.AttackType.Vertical : Attack.AttackType.Horizontal, true) ?? TrollWeapons.Pick(_me, low ? Attack.AttackType.Horizontal : Attack.AttackType.Vertical, false);
            if (weapon == null)
            {
                ModLog.Verbose("ValheimTrollCombat: " + TrollTaming.Tag(_me) + " has no weapon for a " + (low ? "low" : "high") + " swing at " + target.name);
                return false;
            }
            if (!_me.IsItemEquiped(weapon)) _me.EquipItem(weapon, false);
            // The target's Character is passed when it has one. For pieces and trees it is null.
            var started = _me.StartAttack(target.GetComponentInParent<Character>(), false);
            ModLog.Verbose("ValheimTrollCombat: " + TrollTaming.Tag(_me) + " swings (" + (low ? "low" : "high") + ") at " + target.name + " - started " + started);
            return started;
        }
    }
}

/*
 * When the owner is hit, OwnerHit records the time and attacker under the owner's player id and
 * adds this component to every nearby tamed troll of that owner that this client owns. Each call
 * to Step first asks RageRules whether the troll calms down, based on the time since the owner's
 * last hit, and destroys the component if so. Otherwise it picks a target, moves toward it through
 * the troll's movement capability, turns to face it and starts an attack with a picked weapon.
 * HitAt and Attacker are static and keyed by owner, so every enraged troll of one owner shares
 * them, and each new hit extends all their rages.
 */
using System.Collections.Generic;
using KydlCore.Common;
using SteveTheTroll.Configuration;
using UnityEngine;

namespace SteveTheTroll.Features.Trolls.Combat.Infrastructure
{
    /// <summary>
    /// Troll rage: when the owner is hit, every own troll within the rage range runs to the nearest
    /// hostile creature within 15 m (an enemy, or a creature that targets the owner or the troll),
    /// falls back to the last attacker of the owner, or stands by the player when none is found - and
    /// keeps swinging until the owner was left alone for the calm-down time. The steering does all of
    /// it: equip, move, swing.
    /// </summary>
    internal sealed class TrollRage : MonoBehaviour
    {
        /// <summary>
        /// Seek radius; Nearest compares squared distances against 225.
        /// </summary>
        const float SeekRange = 15f;
        /// <summary>
        /// Minimum time after a started attack before the next attempt.
        /// </summary>
        const float Gap = 0.05f;
        /// <summary>
        /// Maximum angle in degrees between facing and aim that still allows a swing at a target.
        /// </summary>
        const float LookAngle = 40f;
        const float LogSeconds = 2f;
        /// <summary>
        /// Reach used when there is no target creature, so the troll swings near the aim point.
        /// </summary>
        const float WeaponReach = 2.5f;
        static readonly Dictionary<long, float> HitAt = new Dictionary<long, float>();
        static readonly Dictionary<long, Character> Attacker = new Dictionary<long, Character>();
        SteveTheTroll.Features.Trolls.Core.TrollContext _ctx;
        /// <summary>
        /// Creates the troll context on first use and returns its movement capability.
        /// </summary>
        SteveTheTroll.Features.Trolls.Contracts.ITrollMovement Mv()
        {
            if (_ctx == null) _ctx = new SteveTheTroll.Features.Trolls.Core.TrollContext(GetComponent<Character>());
            return _ctx.Capabilities.Movement;
        }
        /// <summary>
        /// Player id of the owner; it selects this troll's entries in HitAt and Attacker.
        /// </summary>
        long _owner;
        /// <summary>
        /// Start time, used only in the calm-down log.
        /// </summary>
        float _start;
        float _next;
        float _nextLog;
        int _swings;

        /// <summary>The owner was hit: every own troll near the player that is not yet enraged runs amok.</summary>
        internal static int OwnerHit(Player owner, Character attacker)
        {
            // A rage range of zero or less turns the feature off.
            if (owner == null || !ModSettings.On || ModSettings.RageRange.Value <= 0f)
            {
                return 0;
            }
            long owner2 = owner.GetPlayerID();
            // The hit time is updated even when no troll is in range.
            HitAt[owner2] = Time.time;
            if (attacker != null)
            {
                // A null attacker keeps the previously recorded one.
                Attacker[owner2] = attacker;
            }
            int applied = 0;
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead()
                    || !SteveTheTroll.Features.Trolls.Taming.Infrastructure.TamedTrollStats.IsTamedTroll(c)
                    || SteveTheTroll.Features.Trolls.Taming.Infrastructure.TrollTaming.Owner(c) != owner2
                    || !SteveTheTroll.Features.Trolls.Combat.Domain.RageRules.Enrages(Vector3.Distance(c.transform.position, owner.transform.position), ModSettings.RageRange.Value)) continue;
                // Only trolls whose network object this client owns get the component.
                var nview = c.GetComponent<ZNetView>();
                if (nview == null || !nview.IsValid() || !nview.IsOwner())
                {
                    continue;
                }
                // An already enraged troll keeps its component and start time but still counts in
                // the returned number.
                if (c.GetComponent<TrollRage>() == null)
                {
                    var rage = c.gameObject.AddComponent<TrollRage>();
                    rage._owner = owner2;
                    rage._start = Time.time;
                    ModLog.Info($"{nameof(TrollRage)}: {SteveTheTroll.Features.Trolls.Orders.Infrastructure.TrollOrders.Shown(c)} is ENRAGED - {owner.GetPlayerName()} was hit by {(attacker != null ? attacker.name : "?")} {Vector3.Distance(c.transform.position, owner.transform.position):F1} m away");
                }
                applied++;
            }
            return applied;
        }

        internal bool Step(MonsterAI ai, float dt)
        {
            var me = GetComponent<Humanoid>();
            // Without a recorded hit, hitAt stays 0 and CalmsDown receives any = false.
            bool any = HitAt.TryGetValue(_owner, out float hitAt);
            if (SteveTheTroll.Features.Trolls.Combat.Domain.RageRules.CalmsDown(me != null && !me.IsDead(), any, Time.time - hitAt, ModSettings.RageCalmSeconds.Value))
            {
                if (me != null)
                {
                    ModLog.Info($"{nameof(TrollRage)}: {SteveTheTroll.Features.Trolls.Orders.Infrastructure.TrollOrders.Shown(me)} calms down after {Time.time - _start:F0} s, {_swings} swing(s)");
                }
                // The component removes itself and returns false so that the caller stops using
                // it.
                Destroy(this);
                return false;
            }

            Player owner = null;
            // owner stays null when no player has the stored id.
            foreach (var p in Player.GetAllPlayers())
            {
                if (p != null && p.GetPlayerID() == _owner)
                {
                    owner = p;
                }
            }

            var target = Nearest(me, owner);
            // The aim falls back to the owner's position, then to a point one unit ahead, so there
            // is always something to face.
            Vector3 aim = target != null ? target.transform.position
                : owner != null ? owner.transform.position : transform.position + transform.forward;
            // The height difference is ignored, so slopes do not change the reach test.
            Vector3 flat = aim - transform.position;
            flat.y = 0f;
            float distance = flat.magnitude;
            if (Time.time >= _nextLog)
            {
                _nextLog = Time.time + LogSeconds;
                ModLog.Verbose($"{nameof(TrollRage)}: {SteveTheTroll.Features.Trolls.Taming.Infrastructure.TrollTaming.Tag(this)} -> " +
                               (target != null ? $"{target.name} {distance:F1} m" : "no creature near - stays by the player, swinging") +
                               $", {_swings} swing(s)");
            }

            float reach = target != null ? ReachTo(me, target) : WeaponReach;
            if (distance > reach)
            {
                // The stop distance is 80 % of the reach. For example, a reach of 3 m stops at 2.4
                // m, just inside swinging range.
                Mv().MoveTo(dt, aim, reach * 0.8f, true);
            }
            else
            {
                ai.StopMoving();
            }
            Mv().LookAt(aim);

            // No swing while an attack is running, during the gap, or when more than one metre
            // beyond reach. For example, with a reach of 3 m the troll swings up to 4 m away.
            if (me.InAttack() || Time.time < _next || distance > reach + 1f)
            {
                return true;
            }
            // The facing check applies only with a target, so swings without a target happen
            // regardless of orientation.
            if (target != null && !ai.IsLookingAt(aim, LookAngle))
            {
                return true;
            }
            var weapon = TrollWeapons.Pick(me, Attack.AttackType.Horizontal) ?? TrollWeapons.Pick(me, Attack.AttackType.Vertical);
            if (weapon == null)
            {
                return true;
            }
            if (!me.IsItemEquiped(weapon))
            {
                me.EquipItem(weapon);
            }
            // In the bed's no-hit zone, the NoSwing patch makes StartAttack return false for the
            // local player's trolls, so no swing is counted and the gap is not set.
            if (me.StartAttack(target, false))
            {
                _swings++;
                _next = Time.time + Gap;
            }
            return true;
        }

        /// <summary>Swing reach against a creature from both radii (1 m and 0.5 m when unknown).</summary>
        internal static float ReachTo(Character me, Character other)
        {
            // The fallback radii apply only when a side is null.
            return SteveTheTroll.Features.Trolls.Combat.Domain.RageRules.Reach(me != null ? me.GetRadius() : 1f, other != null ? other.GetRadius() : 0.5f);
        }

        Character Nearest(Character me, Player owner)
        {
            Character best = null;
            // Starts at the squared seek range, so only creatures closer than 15 m can win.
            float bestDist = SeekRange * SeekRange;
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null || c == me || c.IsDead() || c.IsPlayer() || c.IsTamed())
                {
                    continue;
                }
                var ai = c.GetComponent<MonsterAI>();
                // A creature counts if it is an enemy of the troll, or if its AI targets the owner
                // or this troll.
                bool hunts = ai != null && (ai.GetTargetCreature() == owner || ai.GetTargetCreature() == me);
                if (!BaseAI.IsEnemy(me, c) && !hunts)
                {
                    continue;
                }
                float d2 = (c.transform.position - me.transform.position).sqrMagnitude;
                if (d2 < bestDist)
                {
                    bestDist = d2;
                    best = c;
                }
            }
            // No creature near: the last one that hit the owner still counts.
            if (best == null && Attacker.TryGetValue(_owner, out var last) && last != null && !last.IsDead())
            {
                best = last;
            }
            return best;
        }
    }
}

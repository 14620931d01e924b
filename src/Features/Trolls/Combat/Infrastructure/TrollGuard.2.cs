/*
 * Once every 0.25 s, Tick walks every character and sorts them into two groups: the local player's
 * tamed trolls whose network object this client owns, and untamed non-player creatures whose AI
 * target is that player. When there are any of the second group, Guard runs for each troll. It
 * filters the creatures through GuardRules, picks the nearest one, records it in Forced under the
 * troll's instance id, writes it into the AI through reflection and starts a chase. Order does the
 * same for an explicit command, and Keep re-asserts or releases a recorded target on each call.
 * The Mine, Hunters and Attackers lists are static scratch lists reused on every call, so Guard
 * and NotTaken only see current creatures while Tick is running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using HarmonyLib;
using KydlCore.Common;
using SteveTheTroll.Configuration;
using SteveTheTroll.Features.Trolls.Combat.Domain;
using SteveTheTroll.Features.Trolls.Farming.Infrastructure;
using SteveTheTroll.Features.Trolls.Home.Infrastructure;
using SteveTheTroll.Features.Trolls.Orders.Infrastructure;
using SteveTheTroll.Features.Trolls.Taming.Domain;
using SteveTheTroll.Features.Trolls.Taming.Infrastructure;
using UnityEngine;

namespace SteveTheTroll.Features.Trolls.Combat.Infrastructure
{
    /// <summary>
    /// Defends the owner.
    ///   - Every 0.25 s the owner's trolls are gathered together with the creatures that have the
    ///     owner as their target.
    ///   - Each troll picks the nearest eligible attacker (defend range, guard range, keep range of
    ///     70 m), sets it as the AI target and chases it.
    ///   - The pick is remembered as a forced target and set again after the AI ticked, until the
    ///     creature is removed, dead, tamed or more than 70 m away.
    /// </summary>
    internal static class TrollGuard
    {
        /// <summary>
        /// Throttle for Tick: calls before Time.time reaches _next return 0, giving at most four
        /// passes per second.
        /// </summary>
        const float TickSeconds = 0.25f;
        /// <summary>
        /// Serves twice: squared, as the keep2 cap given to GuardRules, and in Keep, where a forced
        /// target farther than 70 m from the troll is released.
        /// </summary>
        const float KeepRange = 70f;
        /// <summary>
        /// Trim clears Forced only once it holds more than 200 entries, so the 201st entry triggers
        /// the clear.
        /// </summary>
        const int MaxForced = 200;

        /// <summary>
        /// Delegate bound to MonsterAI's SetTarget method through Harmony reflection, so it can be
        /// called even though the game does not expose it.
        /// </summary>
        static readonly Action<MonsterAI, Character> SetTarget = AccessTools
            .MethodDelegate<Action<MonsterAI, Character>>(AccessTools.Method(typeof(MonsterAI), "SetTarget"));
        /// <summary>
        /// Read/write reference to the AI's m_targetCreature field; the code both reads the current
        /// target through it and overwrites it directly.
        /// </summary>
        static readonly AccessTools.FieldRef<MonsterAI, Character> Target = AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
        /// <summary>
        /// Keyed by the troll's Unity instance id. Entries of trolls that no longer exist stay
        /// until Forget, Keep or Trim removes them.
        /// </summary>
        static readonly Dictionary<int, Character> Forced = new Dictionary<int, Character>();
        static readonly List<Character> Attackers = new List<Character>();
        static readonly List<KeyValuePair<Character, MonsterAI>> Mine = new List<KeyValuePair<Character, MonsterAI>>();
        /// <summary>
        /// Filled by Tick and read by Guard and NotTaken within the same pass.
        /// </summary>
        static readonly List<Character> Hunters = new List<Character>();
        /// <summary>
        /// Per troll, the earliest time NotTaken may log again.
        /// </summary>
        static readonly Dictionary<int, float> NotTakenLog = new Dictionary<int, float>();
        static float _next;
        static float _nextDropLog;
        static int _dropped;
        /// <summary>
        /// These counters accumulate every pass and are only reset when the 5 s debug stats line is
        /// written.
        /// </summary>
        static int _ticks;
        static int _chars;
        static int _trolls;
        static int _hunters;
        static long _scanTicks;
        static float _nextStats;

        /// <summary>
        /// Runs at most every TickSeconds: one pass over every character collects the owner's trolls
        /// and the creatures after the owner, then each troll guards. Returns the number of trolls
        /// that took a new target.
        /// </summary>
        internal static int Tick()
        {
            // When the mod is off, _next is not advanced, so the first pass after switching it on
            // runs at once.
            if (Time.time < _next || !ModSettings.On)
            {
                return 0;
            }
            // _next is set before the player check, so a missing local player also waits a full
            // tick.
            _next = Time.time + TickSeconds;

            var owner = Player.m_localPlayer;
            if (owner == null)
            {
                return 0;
            }
            int applied = 0;
            Mine.Clear();
            Hunters.Clear();
            long ownerId = owner.GetPlayerID();

            var chars = Character.GetAllCharacters();
            // The timing starts after GetAllCharacters, so the measured time covers the scan and
            // the guarding but not fetching the list.
            long tStart = Stopwatch.GetTimestamp();
            foreach (var c in chars)
            {
                if (c == null || c.IsDead()) continue;

                // Tamed characters never become hunters, whoever owns them; the continue below
                // skips them either way.
                if (c.IsTamed())
                {
                    if (TrollTaming.IsTroll(c) && TrollTaming.Owner(c) == ownerId)
                    {
                        var nview = c.GetComponent<ZNetView>();
                        var ai = c.GetComponent<MonsterAI>();
                        // Only trolls whose network object this client owns are guarded, because
                        // only the owner's AI changes matter; trolls carrying a TrollSlam
                        // component are left out.
                        if (ai != null && nview != null && nview.IsValid() && nview.IsOwner()
                            && c.GetComponent<TrollSlam>() == null)
                        {
                            Mine.Add(new KeyValuePair<Character, MonsterAI>(c, ai));
                        }
                    }

                    continue;
                }

                if (c.IsPlayer())
                {
                    continue;
                }

                var hunter = c.GetComponent<MonsterAI>();
                // Reference comparison: only creatures whose current AI target is exactly the
                // owner's Player are collected.
                if (hunter != null && Target(hunter) == owner)
                {
                    Hunters.Add(c);
                }
            }

            // With no hunters, Guard is not called at all, so neither targets nor "not taken" logs
            // are produced on this tick.
            if (Hunters.Count > 0)
            {
                foreach (var troll in Mine)
                {
                    if (Guard(troll.Key, troll.Value, owner))
                    {
                        applied++;
                    }
                }
            }

            _ticks++;
            _chars += chars.Count;
            _trolls += Mine.Count;
            _hunters += Hunters.Count;
            _scanTicks += Stopwatch.GetTimestamp() - tStart;
            if (ModLog.DebugOn && Time.time >= _nextStats)
            {
                _nextStats = Time.time + 5f;
                // Averages over the window. For example, 20 ticks with 600 characters in total
                // give an average of 30 (integer division), while trolls and creatures are shown
                // with one decimal.
                ModLog.Verbose(
                    $"{nameof(TrollGuard)}: last 5 s - {_ticks} tick(s), avg {(_ticks > 0 ? _chars / _ticks : 0)} character(s), " +
                    $"{(_ticks > 0 ? (float)_trolls / _ticks : 0f):F1} own troll(s), {(_ticks > 0 ? (float)_hunters / _ticks : 0f):F1} " +
                    $"creature(s) after the owner; one pass took {(_ticks > 0 ? _scanTicks * 1000.0 / Stopwatch.Frequency / _ticks : 0.0):F3} ms on average");
                _ticks = _chars = _trolls = _hunters = 0;
                _scanTicks = 0L;
            }
            return applied;
        }

        /// <summary>Orders a troll to attack a creature.</summary>
        internal static bool Order(Character troll, Character creature)
        {
            var ai = troll != null ? troll.GetComponent<MonsterAI>() : null;
            var nview = troll != null ? troll.GetComponent<ZNetView>() : null;
            // The order needs a MonsterAI and a valid ZNetView that this client owns; otherwise
            // nothing is recorded.
            if (ai == null || creature == null || nview == null || !nview.IsValid() || !nview.IsOwner())
            {
                return false;
            }
            // Trim runs before the insert, so a full store is cleared and then receives this order
            // as its first entry.
            Trim();
            // A new order replaces any previous forced target of this troll.
            Forced[troll.GetInstanceID()] = creature;
            // If the AI already targets the creature, only the chase is (re)started, and the order
            // is not logged.
            if (Target(ai) == creature)
            {
                Engage(troll, creature);
                return true;
            }
            // The forced entry stays even if the AI rejects the target; Keep will write it into
            // the field on its next call.
            bool taken = ApplyTarget(ai, creature);
            if (taken)
            {
                Engage(troll, creature);
            }
            ModLog.Info($"{nameof(TrollGuard)}: {TrollTaming.Tag(troll)} ordered / hit - attacks {creature.name}" +
                        $" ({Vector3.Distance(troll.transform.position, creature.transform.position):F1} m)" +
                        (taken ? "" : " - the AI did not take the target"));
            return taken;
        }

        /// <summary>
        /// Runs a troll after its target: starts a chase unless the troll or the creature stands in the
        /// bed's no-hit zone or the troll already chases that creature.
        /// </summary>
        internal static bool Engage(Character troll, Character creature)
        {
            if (troll == null || creature == null)
            {
                return false;
            }
            // Neither the troll nor the creature may stand inside the bed's no-hit radius, so no
            // chase starts near the sleeping owner.
            if (TrollNoHit.InZone(troll.transform.position) || TrollNoHit.InZone(creature.transform.position))
            {
                return false;
            }
            var chase = troll.GetComponent<TrollChase>();
            // The chase is not restarted when it already runs after this creature.
            if (chase != null && chase.Target == creature)
            {
                return false;
            }
            TrollChase.Begin(troll, creature, true);
            return true;
        }

        static bool ApplyTarget(MonsterAI ai, Character target)
        {
            if (ai == null || target == null)
            {
                return false;
            }
            // SetTarget is tried first. If the field does not end up holding the target, it is
            // written directly, and Alert follows either way.
            SetTarget(ai, target);
            if (Target(ai) != target)
            {
                Target(ai) = target;
            }
            ai.Alert();
            // True only if the field now refers to the requested target.
            return Target(ai) == target;
        }

        /// <summary>
        /// Entries of removed trolls pile up, so a full store is simply cleared - the surviving trolls
        /// are re-picked on their next ticks.
        /// </summary>
        static int Trim()
        {
            if (Forced.Count <= MaxForced)
            {
                // The current count is returned so a caller could see the result, which is 0 right
                // after a clear.
                return Forced.Count;
            }
            ModLog.Verbose($"{nameof(TrollGuard)}: {Forced.Count} forced targets kept - cleared (stale entries of removed trolls)");
            Forced.Clear();
            return Forced.Count;
        }

        /// <summary>Removes a troll's forced target.</summary>
        internal static bool Forget(Character troll)
        {
            // True only when an entry existed and was removed.
            return troll != null && Forced.Remove(troll.GetInstanceID());
        }

        /// <summary>Clears the AI's current target outright.</summary>
        internal static bool ClearTarget(MonsterAI ai)
        {
            // Only the AI's field is cleared; a Forced entry survives, so Keep would put the
            // target back.
            if (ai == null || Target(ai) == null)
            {
                return false;
            }
            Target(ai) = null;
            return true;
        }

        /// <summary>Name of the creature the troll was ordered to keep after (HUD), or empty.</summary>
        internal static string ForcedName(Character troll)
        {
            // The Unity null check also treats a destroyed creature as no forced target.
            if (troll != null && Forced.TryGetValue(troll.GetInstanceID(), out var c) && c != null)
            {
                return Utils.GetPrefabName(c.gameObject);
            }
            return string.Empty;
        }

        /// <summary>One-line troll state for the status chat.</summary>
        internal static string Describe(Character troll)
        {
            var ai = troll != null ? troll.GetComponent<MonsterAI>() : null;
            var target = ai != null ? Target(ai) : null;
            Character forced = null;
            if (troll != null)
            {
                Forced.TryGetValue(troll.GetInstanceID(), out forced);
            }
            var chase = troll != null ? troll.GetComponent<TrollChase>() : null;
            return $"AI target {(target != null ? target.name : "none")}, forced target {(forced != null ? forced.name : "none")}" +
                   $", chase {(chase != null && chase.Target != null ? chase.Target.name + " (" + chase.Swings + " swing(s))" : "none")}" +
                   $", farmer {(troll != null && troll.GetComponent<TrollFarmer>() != null)}";
        }

        /// <summary>Whether an order is keeping a troll engaged.</summary>
        internal static bool HasForced(Character troll)
        {
            // A dead or destroyed target reports false but leaves its entry in place for Keep to
            // remove.
            return troll != null && Forced.TryGetValue(troll.GetInstanceID(), out var c) && c != null && !c.IsDead();
        }

        /// <summary>
        /// Keeps a forced target until it is removed, dies, is tamed or is more than KeepRange away
        /// from the troll. Returns false once the forced target is gone.
        /// </summary>
        internal static bool Keep(MonsterAI ai)
        {
            // A missing Character gives id 0, which is treated as having no forced target.
            int id = ai.GetComponent<Character>() != null ? ai.GetComponent<Character>().GetInstanceID() : 0;
            if (id == 0 || !Forced.TryGetValue(id, out var target))
            {
                return false;
            }
            // Release rules: removed, dead, tamed since the pick, or farther than KeepRange from
            // the troll itself (not from the owner).
            if (target == null || target.IsDead() || target.IsTamed()
                || Vector3.Distance(target.transform.position, ai.transform.position) > KeepRange)
            {
                Forced.Remove(id);
                ModLog.Verbose($"{nameof(TrollGuard)}: {TrollTaming.Tag(ai)} forced target gone " +
                               $"({(target == null ? "removed" : target.IsDead() ? "dead" : "tamed / far")})");
                return false;
            }
            if (Target(ai) != target)
            {
                // Something (the game's own target search) overwrote it between ticks.
                _dropped++;
                // _dropped counts every overwrite, but the log line appears at most once per 5 s
                // across all trolls.
                if (Time.time >= _nextDropLog)
                {
                    _nextDropLog = Time.time + 5f;
                    ModLog.Info($"{nameof(TrollGuard)}: {TrollTaming.Tag(ai)} the game's AI dropped the forced target {target.name} " +
                                $"({(Target(ai) == null ? "none" : Target(ai).name)} instead; {_dropped} time(s) so far) - applied again");
                }
                // The target is restored through the field only, without SetTarget or Alert.
                Target(ai) = target;
            }
            return true;
        }

        /// <summary>
        /// Creatures hunt the owner but none of them is eligible for the troll: the troll stays out of
        /// their way. Logged at most once per troll per 5 s.
        /// </summary>
        static void NotTaken(Character troll, Player owner, bool ownerNear, bool defends, float range,
            Vector3 trollPos, Vector3 ownerPos)
        {
            if (Hunters.Count == 0)
            {
                return;
            }
            int id = troll.GetInstanceID();
            // At most one log line per troll every 5 s.
            if (NotTakenLog.TryGetValue(id, out float at) && Time.time < at)
            {
                return;
            }
            NotTakenLog[id] = Time.time + 5f;
            // Past 100 entries the map is cleared, and this also drops the entry just written, so
            // this troll may log again on its next pass.
            if (NotTakenLog.Count > 100)
            {
                NotTakenLog.Clear();                                // keys of removed trolls
            }
            // The nearest hunter, measured from the troll, is found only to make the log line more
            // informative.
            Character nearest = null;
            float dNearest = float.MaxValue;
            foreach (var c in Hunters)
            {
                if (c != null && Vector3.Distance(c.transform.position, trollPos) < dNearest)
                {
                    dNearest = Vector3.Distance(c.transform.position, trollPos);
                    nearest = c;
                }
            }
            ModLog.Info($"{nameof(TrollGuard)}: {TrollTaming.Tag(troll)} does not take on {Hunters.Count} creature(s) after " +
                        $"{owner.GetPlayerName()} - troll {Vector3.Distance(trollPos, ownerPos):F1} m from the owner " +
                        $"(defend range {range:F0}, near {ownerNear}), defends {defends}" +
                        (nearest != null ? $", nearest {nearest.name} {dNearest:F1} m from the troll and " +
                                           $"{Vector3.Distance(nearest.transform.position, ownerPos):F1} m from the owner " +
                                           $"(guard range {ModSettings.GuardOwnerRange.Value:F0}, keep range {KeepRange:F0})" : ""));
        }

        static bool Guard(Character troll, MonsterAI ai, Player owner)
        {
            float range = ModSettings.DefendRange.Value;
            bool wearing = TrollTaming.Wears(owner);
            // A raid is only considered when the owner is not wearing the item checked by Wears.
            bool raid = !wearing && TrollHome.Raid();
            // ownerNear uses the defend range between owner and troll and is passed to GuardRules
            // along with the ranges below.
            bool ownerNear = Vector3.Distance(owner.transform.position, troll.transform.position) <= range;

            Attackers.Clear();
            Vector3 tPos = troll.transform.position;
            Vector3 oPos = owner.transform.position;
            // All ranges are squared so that they can be compared with sqrMagnitude. For example,
            // a guard range of 10 m becomes 100.
            float guard2 = ModSettings.GuardOwnerRange.Value;
            guard2 *= guard2;
            float keep2 = KeepRange * KeepRange;
            float range2 = range * range;
            bool defends = TamingRules.DefendsOwner(wearing, raid);
            foreach (var c in Hunters)
            {
                // Creatures that died or were tamed since the scan are skipped.
                if (c == null || c.IsDead() || c.IsTamed()) continue;
                Vector3 pos = c.transform.position;
                if (GuardRules.Eligible(defends, ownerNear, (pos - tPos).sqrMagnitude, (pos - oPos).sqrMagnitude,
                        guard2, keep2, range2))
                {
                    Attackers.Add(c);
                }
            }
            if (Attackers.Count == 0)
            {
                NotTaken(troll, owner, ownerNear, defends, range, tPos, oPos);
                return false;
            }

            int id = troll.GetInstanceID();
            Forced.TryGetValue(id, out var current);
            // If the current forced target is still eligible, no new pick is made and the troll is
            // not counted as newly applied; Keep maintains that target.
            if (current != null && Attackers.Contains(current))
            {
                return false;                                       // still running the same show
            }
            // The nearest eligible attacker wins, and on equal distance the earlier one in the
            // list is kept.
            Character best = null;
            float bestDist = float.MaxValue;
            foreach (var c in Attackers)
            {
                float d = Vector3.Distance(c.transform.position, troll.transform.position);
                if (d < bestDist)
                {
                    bestDist = d;
                    best = c;
                }
            }

            Trim();
            // The entry is recorded before ApplyTarget, so it stays even when the AI rejects the
            // target.
            Forced[id] = best;
            if (!ApplyTarget(ai, best))
            {
                ModLog.Warn($"{nameof(TrollGuard)}: {TrollTaming.Tag(troll)} - the AI did not take {best.name} as its target");
                return false;
            }
            // Farming state and zone are read only for the log line; Engage performs its own zone
            // check.
            bool farming = troll.GetComponent<TrollFarmer>() != null;
            bool inZone = TrollNoHit.InZone(troll.transform.position) || TrollNoHit.InZone(best.transform.position);
            bool chasing = Engage(troll, best);
            ModLog.Info($"{nameof(TrollGuard)}: {TrollTaming.Tag(troll)} attacks {best.name} ({bestDist:F1} m)" +
                        $" - it targets {(Target(best.GetComponent<MonsterAI>()) == troll ? "the troll" : owner.GetPlayerName())}" +
                        $", {Attackers.Count} attacker(s)" +
                        (farming ? ", farming paused" : "") +
                        (inZone ? ", no chase (bed no-hit zone)" : chasing ? ", chases it" : ""));
            // best came from Hunters, which only holds creatures with a MonsterAI, so this lookup
            // finds one. The alarm names the troll when the creature targets it, and the owner
            // otherwise.
            bool headlong = Target(best.GetComponent<MonsterAI>()) == troll;
            TrollDefend.UnderAttack(headlong ? TrollOrders.Shown(troll) : owner.GetPlayerName());
            return true;
        }
    }
}

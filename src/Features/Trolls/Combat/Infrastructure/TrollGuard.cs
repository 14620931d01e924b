/*
 * Every quarter second, the code scans all characters. It collects the local player's own trolls
 * whose network object this client owns, and the untamed non-player creatures whose AI targets the
 * local player. It then hands each troll the nearest eligible hunter as a forced target. Forced
 * targets sit in a static dictionary keyed by the troll's instance ID, which Guard, Order, Keep,
 * Forget and the describe helpers share. Keep re-applies a forced target each time it runs. It
 * releases a target that is dead, tamed or far away. After a stretch blocked by a no-hit zone it
 * also releases the target and ignores that enemy for a while. Engage starts a TrollChase except
 * when a no-hit zone is involved, and Tick sums debug counters for a stats line.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace SteveTheTroll.Features.Trolls.Combat.Infrastructure
{
    // Keeps the local player's own trolls on the creatures that hunt their owner, and re-applies a forced target whenever the game's own AI drops it.
    internal static class TrollGuard
    {
        /// <summary>
        /// Tick does real work at most once per this interval, gated by _next.
        /// </summary>
        private const float TickSeconds = 0.25f;
        /// <summary>
        /// Metres beyond which Keep drops a forced target; Guard also passes its square (4900) to
        /// Eligible as the owner-distance bound.
        /// </summary>
        private const float KeepRange = 70f;
        /// <summary>
        /// Once Forced holds more than this, Trim clears Forced, NoChaseSince and Ignored together.
        /// </summary>
        private const int MaxForced = 200;
        private const float ReleaseSeconds = 5f;
        /// <summary>
        /// How long an enemy released for being unchaseable stays skipped by Guard for that troll.
        /// </summary>
        private const float IgnoreSeconds = 60f;
        /// <summary>
        /// Bound through Harmony reflection to MonsterAI's non-public SetTarget, so targets can be
        /// set by the game's own method.
        /// </summary>
        private static readonly Action<MonsterAI, Character> SetTarget = HarmonyLib.AccessTools.MethodDelegate<Action<MonsterAI, Character>>(HarmonyLib.AccessTools.Method(typeof(MonsterAI), "SetTarget"));
        /// <summary>
        /// Ref accessor to m_targetCreature: reading gives the AI's current target, and assigning
        /// writes the field directly with no further AI call.
        /// </summary>
        private static readonly AccessTools.FieldRef<MonsterAI, Character> Target = AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
        /// <summary>
        /// Troll instance ID to forced creature; entries are removed only by Keep, Forget or a Trim
        /// overflow.
        /// </summary>
        private static readonly Dictionary<int, Character> Forced = new Dictionary<int, Character>();
        private static readonly List<Character> Attackers = new List<Character>();
        /// <summary>
        /// Troll key to the time its forced target was first seen blocked by a no-hit zone; removed
        /// as soon as it is unblocked.
        /// </summary>
        private static readonly Dictionary<int, float> NoChaseSince = new Dictionary<int, float>();
        /// <summary>
        /// Troll key to (enemy instance ID, expiry time); each troll holds only one ignored enemy,
        /// so a new release overwrites the previous one.
        /// </summary>
        private static readonly Dictionary<int, KeyValuePair<int, float>> Ignored = new Dictionary<int, KeyValuePair<int, float>>();
        /// <summary>
        /// Mine and Hunters are rebuilt on every tick that passes the throttle; Guard and NotTaken
        /// read Hunters as left by the latest tick.
        /// </summary>
        private static readonly List<KeyValuePair<Character, MonsterAI>> Mine = new List<KeyValuePair<Character, MonsterAI>>();
        private static readonly List<Character> Hunters = new List<Character>();

        private static float _next;
        private static float _nextDropLog;
        private static int _dropped;

        // Per-tick counters, summed up in a debug line every 5 s.
        private static int _ticks, _chars, _trolls, _hunters;
        /// <summary>
        /// Stopwatch timestamps spent per pass, turned into milliseconds with Stopwatch.Frequency
        /// for the stats line.
        /// </summary>
        private static System.Int64 _scanTicks;
        private static float _nextStats;

        /// <summary>
        /// Returns how many trolls were handed a new target this pass; 0 when throttled, when the
        /// mod is off or without a local player.
        /// </summary>
        internal static int Tick()
        {
            // The next slot is set only after this check passes, so calls in between cost one
            // comparison.
            if (Time.time < _next || !Configuration.ModSettings.On) return 0;
            _next = Time.time + TickSeconds;
            var me = Player.m_localPlayer;
            if (me == null) return 0;
            int guarded = 0;
            Mine.Clear();
            Hunters.Clear();
            // Ownership is compared by player ID, not by object.
            var mine = me.GetPlayerID();
            var everything = Character.GetAllCharacters();
            var scan = System.Diagnostics.Stopwatch.GetTimestamp();
            foreach (var ch in everything)
            {
                if (ch == null || ch.IsDead()) continue;
                if (ch.IsTamed())
                {
                    // Skips tamed creatures that are not trolls, belong to another player, or for
                    // which TrollRiding.Is returns true.
                    if (!Taming.Infrastructure.TrollTaming.IsTroll(ch) || Taming.Infrastructure.TrollTaming.Owner(ch) != mine || Contracts.TrollRiding.Is(ch)) continue;
                    var zNet = ch.GetComponent<ZNetView>();
                    var zAi = ch.GetComponent<MonsterAI>();
                    // Only the network owner changes the troll's AI target; trolls that have a
                    // TrollSlam component are left out.
                    if (zAi == null || zNet == null || !zNet.IsValid() || !zNet.IsOwner() || ch.GetComponent<TrollSlam>() != null) continue;
                    Mine.Add(new KeyValuePair<Character, MonsterAI>(ch, zAi));
                }
                else if (!ch.IsPlayer())
                {
                    var a = ch.GetComponent<MonsterAI>();
                    // A creature counts as a hunter only while its AI target field holds the local
                    // player itself.
                    if (a != null && Target(a) == me) Hunters.Add(ch);
                }
            }
            // With no hunter, Guard is not called at all; the counters below are still updated.
            if (Hunters.Count > 0)
                foreach (var pair in Mine)
                    if (Guard(pair.Key, pair.Value, me)) guarded++;
            _ticks++;
            _chars += everything.Count;
            _trolls += Mine.Count;
            _hunters += Hunters.Count;
            var stopped = System.Diagnostics.Stopwatch.GetTimestamp();
            // The measured span covers both the scan and the Guard calls.
            _scanTicks += stopped - scan;
            if (ModLog.DebugOn && Time.time >= _nextStats)
            {
                _nextStats = Time.time + 5f;
                // Averages over the ticks since the last line, e.g. 20 ticks with 600 characters
                // gives 30 (integer division); trolls and hunters average as floats.
                ModLog.Verbose("TrollGuard: last 5 s - " + _ticks + " tick(s), avg " + (_ticks > 0 ? _chars / _ticks : 0) + " character(s), " + (_ticks > 0 ? (float)_trolls / _ticks : 0f).ToString("F1") + " own troll(s), " + (_ticks > 0 ? (float)_hunters / _ticks : 0f).ToString("F1") + " creature(s) after the owner; one pass took " + (_ticks > 0 ? _scanTicks * 1000d / System.Diagnostics.Stopwatch.Frequency / _ticks : 0d).ToString("F3") + " ms on average");
                // Counters reset only when a line is written, so while debug is off they keep
                // accumulating.
                _ticks = _chars = _trolls = _hunters = 0;
                _scanTicks = 0;
            }
            return guarded;
        }

        // A direct order goes through the same forced target and chase as a guard target, instead of a one-time SetTarget.
        internal static bool Order(Character troll, Character creature)
        {
            // Returns true when the AI already had this target or took it now.
            var ai = troll != null ? troll.GetComponent<MonsterAI>() : null;
            var zNet = troll != null ? troll.GetComponent<ZNetView>() : null;
            if (ai == null || creature == null || zNet == null || !zNet.IsValid() || !zNet.IsOwner()) return false;
            // Trimming before the insert keeps the new entry from being wiped right after it is
            // written.
            Trim();
            // The entry is written before the target is applied, so even if the AI refuses, Keep
            // will write the field again later.
            Forced[troll.GetInstanceID()] = creature;
            // Already targeted: no SetTarget and no log line, only the chase.
            if (Target(ai) == creature)
            {
                Engage(troll, creature);
                return true;
            }
            var took = ApplyTarget(ai, creature);
            if (took) Engage(troll, creature);
            ModLog.Info("TrollGuard: " + Taming.Infrastructure.TrollTaming.Tag(troll) + " ordered / hit - attacks " + creature.name + " (" + (troll.transform.position - creature.transform.position).magnitude.ToString("F1") + " m)" + (took ? "" : " - the AI did not take the target"));
            return took;
        }

        // The troll chases its target - but never while the troll or the target is inside a no-hit zone. A troll already chasing exactly this target is left alone.
        internal static bool Engage(Character troll, Character creature)
        {
            // Returns true only when a new chase is started.
            if (troll == null || creature == null || TrollNoHit.InZone(troll.transform.position) || TrollNoHit.InZone(creature.transform.position)) return false;
            var existing = troll.GetComponent<TrollChase>();
            // A chase on a different creature goes to TrollChase.Begin again.
            if (existing != null && existing.Target == creature) return false;
            TrollChase.Begin(troll, creature, true);
            return true;
        }

        // Sets the target the way the game itself sets one, writes the field directly if it did not stick, then reads it back to tell whether the AI really hunts it now.
        private static bool ApplyTarget(MonsterAI ai, Character target)
        {
            if (ai == null || target == null) return false;
            // The game's own setter runs first; the direct field write is the fallback, and Alert
            // follows in either case.
            SetTarget(ai, target);
            if (Target(ai) != target) Target(ai) = target;
            ai.Alert();
            return Target(ai) == target;
        }

        /// <summary>
        /// Returns the remaining count: unchanged while at most MaxForced, otherwise 0.
        /// </summary>
        private static int Trim()
        {
            // Entries of trolls that were unloaded or removed are never released by Keep, so the dictionaries are cleared above a plausible count.
            if (Forced.Count <= MaxForced) return Forced.Count;
            ModLog.Decision("TrollGuard.clearForced", "cleared", Forced.Count + " forced targets kept (stale entries of removed trolls), limit " + MaxForced);
            Forced.Clear();
            NoChaseSince.Clear();
            Ignored.Clear();
            return Forced.Count;
        }

        // Runs after the game's own UpdateTarget - keeps the forced enemy whenever the AI has overruled it - and returns whether a forced target is kept.
        internal static bool Keep(MonsterAI ai)
        {
            // Without a Character the key is 0, and Keep reports no forced target.
            var self = ai.GetComponent<Character>();
            var key = self != null ? self.GetInstanceID() : 0;
            if (key == 0 || !Forced.TryGetValue(key, out var forced)) return false;
            // Out of KeepRange, dead, tamed or destroyed ends the forced target; the log lumps
            // tamed and far together.
            if (forced == null || forced.IsDead() || forced.IsTamed() || (forced.transform.position - ai.transform.position).magnitude > KeepRange)
            {
                Forced.Remove(key);
                ModLog.Decision("TrollGuard.forcedTarget", "released", Taming.Infrastructure.TrollTaming.Tag(ai) + ": " + (forced == null ? "removed" : forced.IsDead() ? "dead" : "tamed / far"));
                return false;
            }
            // While the troll or its target stands in a no-hit zone the troll cannot chase it; after ReleaseSeconds of that the enemy is let go and ignored for IgnoreSeconds.
            var blocked = TrollNoHit.InZone(ai.transform.position) || TrollNoHit.InZone(forced.transform.position);
            if (!blocked) NoChaseSince.Remove(key);
            else
            {
                // The first blocked call stamps the start time; GuardRules.ReleaseStuckTarget gets
                // the elapsed seconds and ReleaseSeconds and decides.
                if (!NoChaseSince.TryGetValue(key, out var since)) NoChaseSince[key] = since = Time.time;
                if (Domain.GuardRules.ReleaseStuckTarget(true, Time.time - since, ReleaseSeconds))
                {
                    Forced.Remove(key);
                    NoChaseSince.Remove(key);
                    Ignored[key] = new KeyValuePair<int, float>(forced.GetInstanceID(), Time.time + IgnoreSeconds);
                    // The AI field is cleared too, so the troll stops going after the released
                    // enemy.
                    Target(ai) = null;
                    ModLog.Decision("TrollGuard.forcedTarget", "released (cannot chase)", Taming.Infrastructure.TrollTaming.Tag(ai) + ": " + forced.name + " in the bed no-hit zone for " + (Time.time - since).ToString("F0") + " s, not taken again for " + IgnoreSeconds.ToString("F0") + " s");
                    return false;
                }
            }
            // A target that is blocked but not yet released is still re-applied here.
            if (Target(ai) != forced)
            {
                // Counts every re-application across all trolls and is never reset.
                _dropped++;
                // Rate-limited to one line every 5 s.
                if (Time.time >= _nextDropLog)
                {
                    _nextDropLog = Time.time + 5f;
                    ModLog.Info("TrollGuard: " + Taming.Infrastructure.TrollTaming.Tag(ai) + " the game's AI dropped the forced target " + forced.name + " (" + (Target(ai) == null ? "none" : Target(ai).name) + " instead; " + _dropped + " time(s) so far) - applied again");
                }
                // Direct field write only: no SetTarget and no Alert on this path.
                Target(ai) = forced;
            }
            return true;
        }

        // The owner is being hunted and the troll keeps out of it - say why, at most every 5 s per troll.
        private static void NotTaken(Character troll, Player owner, bool ownerNear, bool defends, float range, Vector3 trollPos, Vector3 ownerPos)
        {
            // Called from Guard when no hunter is eligible; stays quiet when nothing hunts the
            // owner.
            if (Hunters.Count == 0) return;
            var id = troll.GetInstanceID();
            // NotTakenLog holds the next time a line is allowed for each troll.
            if (NotTakenLog.TryGetValue(id, out var last) && Time.time < last) return;
            NotTakenLog[id] = Time.time + 5f;
            // Above 100 entries the whole map is dropped, so some trolls may log again before
            // their 5 s are up.
            if (NotTakenLog.Count > 100) NotTakenLog.Clear();
            Character nearest = null;
            var nearestDistance = float.MaxValue;
            // The nearest hunter is picked among all hunters, eligible or not, only for the log
            // line.
            foreach (var ch in Hunters)
            {
                if (ch == null) continue;
                var distance = (ch.transform.position - trollPos).magnitude;
                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearest = ch;
                }
            }
            ModLog.Info("TrollGuard: " + Taming.Infrastructure.TrollTaming.Tag(troll) + " does not take on " + Hunters.Count + " creature(s) after " + owner.GetPlayerName() + " - troll " + (trollPos - ownerPos).magnitude.ToString("F1") + " m from the owner (defend range " + range.ToString("F0") + ", near " + ownerNear + "), defends " + defends + (nearest != null ? ", nearest " + nearest.name + " " + nearestDistance.ToString("F1") + " m from the troll and " + (nearest.transform.position - ownerPos).magnitude.ToString("F1") + " m from the owner (guard range " + Configuration.ModSettings.GuardOwnerRange.Value.ToString("F0") + ", keep range " + KeepRange.ToString("F0") + ")" : ""));
        }

        // Hands the troll the nearest creature hunting its owner that the guard rules allow. Returns whether the troll was handed a target.
        private static bool Guard(Character troll, MonsterAI ai, Player owner)
        {
            var defendRange = Configuration.ModSettings.DefendRange.Value;
            var wearingHunter = Taming.Infrastructure.TrollTaming.Wears(owner);
            // The hub raid state is consulted only when the owner is not wearing the hunter item.
            var wearingPlayer = !wearingHunter && Home.Infrastructure.TrollHome.Raid();
            var nearOwner = (owner.transform.position - troll.transform.position).magnitude <= defendRange;
            Attackers.Clear();
            var tPos = troll.transform.position;
            var oPos = owner.transform.position;
            // Squared distances spare a square root per creature; KeepRange is const, so this is a
            // compile-time 4900.
            const float maxOwnerSq = KeepRange * KeepRange;
            var defendRangeSq = defendRange * defendRange;
            var keepRange = Configuration.ModSettings.GuardOwnerRange.Value;
            var keepRangeSq = keepRange * keepRange;
            var defendsOwner = Taming.Domain.TamingRules.DefendsOwner(wearingHunter, wearingPlayer);
            foreach (var ch in Hunters)
            {
                if (ch == null || ch.IsDead() || ch.IsTamed()) continue;
                // Skips the one enemy this troll is ignoring, until the stored expiry passes.
                if (Ignored.TryGetValue(troll.GetInstanceID(), out var ignored) && ignored.Key == ch.GetInstanceID() && Time.time < ignored.Value) continue;
                var pos = ch.transform.position;
                // The exact eligibility rule lives in GuardRules.Eligible, which gets squared
                // troll and owner distances and the squared limits.
                if (Domain.GuardRules.Eligible(defendsOwner, nearOwner, (pos - tPos).sqrMagnitude, (pos - oPos).sqrMagnitude, keepRangeSq, maxOwnerSq, defendRangeSq)) Attackers.Add(ch);
            }
            if (Attackers.Count == 0)
            {
                NotTaken(troll, owner, nearOwner, defendsOwner, defendRange, tPos, oPos);
                return false;
            }
            var troll_key = troll.GetInstanceID();
            Forced.TryGetValue(troll_key, out var current);
            // A forced target that is still eligible is kept, and returning false keeps it out of
            // Tick's guarded count.
            if (current != null && Attackers.Contains(current)) return false;
            Character best = null;
            var bestDistance = float.MaxValue;
            // Nearest wins: attackers at 12 m and 8 m give the one at 8 m; on a tie the first in
            // list order stays.
            foreach (var ch in Attackers)
            {
                var d = (ch.transform.position - troll.transform.position).magnitude;
                if (d < bestDistance)
                {
                    bestDistance = d;
                    best = ch;
                }
            }
            Trim();
            // Forced is written even if the AI then refuses, so Keep keeps writing the field.
            Forced[troll_key] = best;
            if (!ApplyTarget(ai, best))
            {
                ModLog.Warn("TrollGuard: " + Taming.Infrastructure.TrollTaming.Tag(troll) + " - the AI did not take " + best.name + " as its target");
                return false;
            }
            // Engage skips a troll in a no-hit zone while the forced target stays in place.
            var farmer = troll.GetComponent<Farming.Infrastructure.TrollFarmer>();
            // Used only for the log; Engage checks the zones itself.
            var blocked = TrollNoHit.InZone(troll.transform.position) || TrollNoHit.InZone(best.transform.position);
            var chasing = Engage(troll, best);
            // Hunters only holds creatures with a MonsterAI, so this read finds a component.
            var huntsTroll = Target(best.GetComponent<MonsterAI>()) == troll;
            var hunts = huntsTroll ? "the troll" : owner.GetPlayerName();
            ModLog.Info("TrollGuard: " + Taming.Infrastructure.TrollTaming.Tag(troll) + " attacks " + best.name + " (" + bestDistance.ToString("F1") + " m) - it targets " + hunts + ", " + Attackers.Count + " attacker(s)" + (farmer != null ? ", farming paused" : "") + (blocked ? ", no chase (bed no-hit zone)" : chasing ? ", chases it" : ""));
            // The warning names the troll when the creature targets it, otherwise the owner.
            TrollDefend.UnderAttack(Target(best.GetComponent<MonsterAI>()) == troll ? Orders.Infrastructure.TrollOrders.Shown(troll) : owner.GetPlayerName());
            return true;
        }

        /// <summary>
        /// Removes only the Forced entry; NoChaseSince and Ignored entries of the troll stay.
        /// </summary>
        internal static bool Forget(Character troll) => troll != null && Forced.Remove(troll.GetInstanceID());

        // Clears the AI's current target; returns whether there was one.
        internal static bool ClearTarget(MonsterAI ai)
        {
            // Returns false when there was nothing to clear.
            if (ai == null || Target(ai) == null) return false;
            Target(ai) = null;
            return true;
        }
        /// <summary>
        /// Used only by NotTaken for its per-troll log throttle.
        /// </summary>
        private static readonly Dictionary<int, float> NotTakenLog = new Dictionary<int, float>();

        internal static string ForcedName(Character troll)
        {
            // Prefab name of the forced target, or an empty string when there is none.
            return troll != null && Forced.TryGetValue(troll.GetInstanceID(), out var forced) && forced != null ? Utils.GetPrefabName(forced.gameObject) : "";
        }

        // The forced target next to the game's own target and the chase, for the debug listing.
        internal static string Describe(Character troll)
        {
            // Each part falls back to "none" on its own, so a null troll yields a full line.
            var ai = troll != null ? troll.GetComponent<MonsterAI>() : null;
            var now = ai != null ? Target(ai) : null;
            Character forced = null;
            if (troll != null) Forced.TryGetValue(troll.GetInstanceID(), out forced);
            var chase = troll != null ? troll.GetComponent<TrollChase>() : null;
            return "AI target " + (now != null ? now.name : "none") + ", forced target " + (forced != null ? forced.name : "none") + ", chase " + (chase != null && chase.Target != null ? chase.Target.name + " (" + chase.Swings + " swing(s))" : "none") + ", farmer " + (troll != null && troll.GetComponent<Farming.Infrastructure.TrollFarmer>() != null);
        }

        // Whether the troll has a living forced target.
        internal static bool HasForced(Character troll) => troll != null && Forced.TryGetValue(troll.GetInstanceID(), out var forced) && forced != null && !forced.IsDead();
    }
}

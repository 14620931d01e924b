/*
 * Runs a periodic health check on the local player's living tamed trolls and counts what goes
 * wrong. Tick does nothing until _next has passed or while ModSettings.TrollsOn is off; otherwise
 * it filters every character down to trolls this player owns, then tests each against HealthRules.
 * Report writes each finding to the run's text and logs it under a throttle. After the loop, one
 * depot check runs for the whole world. The public counters and LastText hold the results of the
 * last run.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using KydlCore.Common;
using SteveTheTroll.Configuration;
using SteveTheTroll.Features.Hubs.Infrastructure;
using SteveTheTroll.Features.Trolls.Backpack.Infrastructure;
using SteveTheTroll.Features.Trolls.Farming.Infrastructure;
using SteveTheTroll.Features.Trolls.Taming.Domain;
using SteveTheTroll.Features.Trolls.Taming.Infrastructure;
using UnityEngine;

namespace SteveTheTroll.Testing
{
    /// <summary>
    /// Standing check that runs in the real game on the local player's tamed trolls. A bag that has been
    /// full for a while must lead to unloading. A farming troll must stay within its leash of the hub.
    /// An assigned hub must exist, and an empty depot must not wait long to be removed. Findings are
    /// counted on every run. Each troll and kind is logged no more often than every RepeatSeconds.
    /// </summary>
    internal static class RuntimeHealth
    {
        /// <summary>
        /// EverySeconds spaces out runs of Tick; RepeatSeconds spaces out repeated warnings for the
        /// same key.
        /// </summary>
        private const float EverySeconds = 10f;
        private const float RepeatSeconds = 60f;

        private static float _next;
        /// <summary>
        /// Maps a character's instance ID to the Time.time at which its bag was first seen full.
        /// The entry goes once the bag is no longer full.
        /// </summary>
        private static readonly Dictionary<int, float> FullSince = new Dictionary<int, float>();
        private static readonly Dictionary<string, float> Said = new Dictionary<string, float>();
        /// <summary>
        /// Starting at -999 keeps the first depot warning from being suppressed early in a session,
        /// since Time.time minus -999 is already over 60.
        /// </summary>
        private static float _depotSaid = -999f;
        internal static int Checked;
        internal static int Problems;
        internal static int LastProblems;
        internal static string LastText = "";

        /// <summary>
        /// Zeroing _next makes the time gate pass at once, but Tick still returns if trolls are off
        /// or there is no player.
        /// </summary>
        internal static void RunNow() { _next = 0f; Tick(); }

        internal static void Tick()
        {
            if (Time.time < _next || !ModSettings.TrollsOn) { return; }

            // The next run is scheduled before the player check, so a missing player also waits
            // the full 10 s.
            _next = Time.time + EverySeconds;
            var player = Player.m_localPlayer;
            if (player == null) { return; }

            var me = player.GetPlayerID();
            int checkedNow = 0, problemsNow = 0;
            var findings = new StringBuilder();

            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead() || !c.IsTamed() || !TrollTaming.IsTroll(c)) { continue; }
                if (TrollTaming.Owner(c) != me) { continue; }
                var nview = c.GetComponent<ZNetView>();
                if (nview == null || !nview.IsValid()) { continue; }

                checkedNow++;
                var zdo = nview.GetZDO();
                var id = c.GetInstanceID();
                var alerted = c.GetComponent<MonsterAI>();
                var farmer = c.GetComponent<TrollFarmer>();
                var full = BackpackStore.IsFullCached(zdo, 5f);
                var attacking = alerted != null && alerted.GetTargetCreature() != null;
                float fullFor;
                // fullFor holds when the bag became full. When the bag is not full it is set to
                // now, so the elapsed time passed to HealthRules is 0. Example: first seen full at
                // 100 s and checked at 130 s gives 30 s.
                if (full)
                {
                    if (!FullSince.TryGetValue(id, out fullFor)) { fullFor = Time.time; FullSince[id] = fullFor; }
                }
                else { FullSince.Remove(id); fullFor = Time.time; }
                var held = alerted != null && alerted.GetFollowTarget() != null;
                var hub = HubRegistry.For(c);
                // The unloading flag is read only when a TrollFarmer exists; otherwise it counts
                // as not unloading.
                if (HealthRules.FullNotUnloading(full, farmer != null && farmer.Unloading, attacking,
                        Time.time - fullFor))
                {
                    problemsNow += Report(c, "full-not-unloading",
                        "backpack full for " + (Time.time - fullFor).ToString("F0") + " s but not unloading (" +
                        (farmer != null ? "farming" : "no job") + ", follow " + held +
                        ", hub " + (hub != null ? hub.Name : "none") + ")", findings);
                }
                if (hub != null)
                {
                    var d = HubGeometry.FromEdge(hub.Pos, c.transform.position);
                    const float leash = 950f;
                    // A troll counts as farming only with a farmer that is not unloading. The
                    // third argument is always true here.
                    if (HealthRules.FarmingBeyondLeash(
                            farmer != null && !farmer.Unloading, held, true, d, leash))
                    {
                        problemsNow += Report(c, "farm-leash",
                            "farming " + d.ToString("F0") + " m from the outer edge of " + hub.Name +
                            " (leash " + leash.ToString("F0") + " m)", findings);
                    }
                }

                // An assignment of 0 or less is skipped. Any positive id is looked up among this
                // player's hubs.
                var assigned = zdo.GetInt("stt_hub_assign", 0);
                if (assigned > 0 && HealthRules.StaleAssignment(assigned, HubRegistry.Find(me, assigned) != null))
                {
                    problemsNow += Report(c, "stale-hub",
                        "assigned to hub " + assigned + " which does not exist", findings);
                }
            }

            var longestWait = TrollDepot.LongestWait();
            // Throttled through its own _depotSaid timestamp rather than through Said, because it
            // is not tied to a troll.
            if (HealthRules.DepotStuck(longestWait) && Time.time - _depotSaid > RepeatSeconds)
            {
                _depotSaid = Time.time;
                problemsNow += 1;
                ModLog.Warn("RuntimeHealth: an empty troll depot has waited " + longestWait.ToString("F0") +
                            " s to be removed (window open / reservation / frame above?)");
                findings.Append("empty depot waiting ").Append(longestWait.ToString("F0")).Append(" s; ");
            }

            // Clearing at over 200 entries resets every full timer, so bags that are still full
            // start counting again from now.
            if (FullSince.Count > 200) { FullSince.Clear(); }

            // Checked and LastProblems describe only this run, while Problems keeps a running
            // total. LastText lists every finding, including ones whose log line was throttled.
            Checked = checkedNow;
            LastProblems = problemsNow;
            Problems += problemsNow;
            LastText = findings.ToString();
        }

        private static int Report(Character c, string kind, string what, StringBuilder text)
        {
            // The key joins the instance ID and the kind, so 12345 and "farm-leash" give
            // "12345farm-leash". Each kind is throttled apart for each troll.
            return Report(c.GetInstanceID() + kind, TrollTaming.Tag(c), what, text);
        }

        /// <summary>Counts and says once, then repeats no more often than every RepeatSeconds.</summary>
        private static int Report(string key, string tag, string what, StringBuilder text)
        {
            text.Append(tag).Append(": ").Append(what).Append("; ");
            // Always returns 1, so throttling silences only the log and never the count or the
            // text.
            if (Said.TryGetValue(key, out var last) && Time.time - last < RepeatSeconds) { return 1; }
            Said[key] = Time.time;
            // Clearing at over 300 keys lets every key warn again on its next finding.
            if (Said.Count > 300) { Said.Clear(); }
            ModLog.Warn("RuntimeHealth: " + tag + " - " + what);
            return 1;
        }
    }
}

/*
 * Every ten seconds, while trolls are enabled, Tick checks each living tamed troll that the local
 * player owns and that has a valid network object. For each one it asks HealthRules whether the
 * troll has been full too long without unloading, is farming beyond a 950 m leash from its hub, or
 * is assigned to a hub that cannot be found. It then checks the longest empty-depot wait on its
 * own. Each finding goes through Report, which adds it to this pass's text and logs it unless the
 * same finding was logged less than a minute ago. Results are published in Checked, LastProblems,
 * LastText and the running total Problems.
 */
using System.Collections.Generic;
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
    /// Every few seconds, while the player is in the world: checks the local
    /// player's tamed trolls for a handful of stuck states ("farming 960 m from
    /// its hub"). Logs a thing once (then once a minute if it persists) so a
    /// long play session does not drown its log, and says nothing when
    /// nothing is wrong.
    /// </summary>
    internal static class RuntimeHealth
    {
        private const float EverySeconds = 10f;
        private const float RepeatSeconds = 60f;

        /// <summary>
        /// _depotSaid starts at -999 so the first depot warning is never held back: at Time.time 5,
        /// 5 - (-999) is above 60.
        /// </summary>
        private static float _next, _depotSaid = -999f;
        /// <summary>
        /// Keyed by Unity instance id: the time a troll was first seen full. A troll's entry is
        /// removed as soon as it is not full.
        /// </summary>
        private static readonly Dictionary<int, float> FullSince = new Dictionary<int, float>();
        /// <summary>
        /// Keyed by instance id joined with the problem kind, for example "12345farm-leash": the
        /// last time that finding was logged.
        /// </summary>
        private static readonly Dictionary<string, float> Said = new Dictionary<string, float>();

        internal static int Checked, Problems, LastProblems;
        internal static string LastText = "";

        /// <summary>
        /// Zeroing the throttle makes the next Tick run a full pass immediately.
        /// </summary>
        internal static void RunNow() { _next = 0f; Tick(); }

        internal static void Tick()
        {
            if (Time.time < _next || !ModSettings.TrollsOn) return;
            // The throttle advances before the player check, so a pass with no local player still
            // waits ten seconds.
            _next = Time.time + EverySeconds;
            var me = Player.m_localPlayer;
            if (me == null) return;
            long me_id = me.GetPlayerID();

            int troll_count = 0, problems = 0;
            var text = new StringBuilder();
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead() || !c.IsTamed() || !TrollTaming.IsTroll(c) || TrollTaming.Owner(c) != me_id) continue;
                var view = c.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) continue;
                var zdo = view.GetZDO();
                troll_count++;

                int id = c.GetInstanceID();
                var ai = c.GetComponent<MonsterAI>();
                var farmer = c.GetComponent<TrollFarmer>();
                bool full = BackpackStore.IsFullCached(zdo, 5f);
                bool fighting = ai != null && ai.GetTargetCreature() != null;
                bool follow = ai != null && ai.GetFollowTarget() != null;

                // Full and not unloading.
                float since;
                // Full at 100 s and still full at 130 s gives a duration of 30 s. A troll that is
                // not full gets a duration of 0.
                if (full) { if (!FullSince.TryGetValue(id, out since)) { since = Time.time; FullSince[id] = since; } }
                else { FullSince.Remove(id); since = Time.time; }

                var hub = HubRegistry.For(c);
                if (HealthRules.FullNotUnloading(full, farmer != null && farmer.Unloading, fighting, Time.time - since))
                    problems += Report(c, "full-not-unloading",
                        "backpack full for " + (Time.time - since).ToString("F0") + " s but not unloading (" + (farmer != null ? "farming" : "no job") + ", follow " + follow + ", hub " + (hub != null ? hub.Name : "none") + ")", text);

                // Farming outside its leash.
                if (hub != null)
                {
                    float dist = HubGeometry.Flat(hub.Pos - c.transform.position);
                    if (HealthRules.FarmingBeyondLeash(farmer != null && !farmer.Unloading, follow, true, dist, 950f))
                        problems += Report(c, "farm-leash", "farming " + dist.ToString("F0") + " m from " + hub.Name + " (leash " + 950f.ToString("F0") + " m)", text);
                }

                // Assigned to a hub that no longer exists.
                int assigned = zdo.GetInt("stt_hub_assign", 0);
                // A value of 0, the default when the key is missing, means no assignment and is
                // skipped.
                if (assigned > 0 && HealthRules.StaleAssignment(assigned, HubRegistry.Find(me_id, assigned) != null))
                    problems += Report(c, "stale-hub", "assigned to hub " + assigned + " which does not exist", text);
            }

            // An empty depot waiting far too long (window open, reservation, the chest above it).
            float depot_wait = TrollDepot.LongestWait();
            // This warning has its own timestamp instead of Said. It is counted only when it is
            // logged, whereas troll findings count on every pass.
            if (HealthRules.DepotStuck(depot_wait) && Time.time - _depotSaid > RepeatSeconds)
            {
                _depotSaid = Time.time;
                problems++;
                ModLog.Warn("RuntimeHealth: an empty troll depot has waited " + depot_wait.ToString("F0") + " s to be removed (window open / reservation / frame above?)");
                text.Append("empty depot waiting ").Append(depot_wait.ToString("F0")).Append(" s; ");
            }

            // Wholesale clearing restarts the full-duration timing of every troll.
            if (FullSince.Count > 200) FullSince.Clear();
            Checked = troll_count;
            LastProblems = problems;
            Problems += problems;
            LastText = text.ToString();
        }

        /// <summary>Counts each problem; logs each distinct one at most once a minute.</summary>
        private static int Report(Character c, string kind, string what, StringBuilder text)
            => Report(c.GetInstanceID() + kind, TrollTaming.Tag(c), what, text);

        private static int Report(string key, string tag, string what, StringBuilder text)
        {
            text.Append(tag).Append(": ").Append(what).Append("; ");
            float last;
            // Suppression only skips the log. The text was already appended and the problem still
            // counts.
            if (Said.TryGetValue(key, out last) && Time.time - last < RepeatSeconds) return 1;
            Said[key] = Time.time;
            // Clearing can let a finding be logged again within a minute.
            if (Said.Count > 300) Said.Clear();
            ModLog.Warn("RuntimeHealth: " + tag + " - " + what);
            return 1;
        }
    }
}

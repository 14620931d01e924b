namespace SteveTheTroll.Features.Trolls.Home.Infrastructure
{
    using KydlCore.Common;
    using SteveTheTroll.Configuration;
    using SteveTheTroll.Features.Trolls.Backpack.Infrastructure;
    using SteveTheTroll.Features.Trolls.Farming.Domain;
    using SteveTheTroll.Features.Trolls.Farming.Infrastructure;
    using SteveTheTroll.Features.Trolls.Orders.Commands;
    using SteveTheTroll.Features.Trolls.Registry.Infrastructure;
    using SteveTheTroll.Features.Trolls.Taming.Infrastructure;
    using SteveTheTroll.Ui;
    using System.Collections.Generic;
    using UnityEngine;

    internal static class TrollIdle
    {
        // a troll whose full-backpack unload failed may try again after this long
        private const float RetryFullSeconds = 120f;

        // instance id → Time.time since when it has had no job
        private static readonly Dictionary<int, float> Since = new Dictionary<int, float>();

        // instance id → Time.time of the last failed unload
        private static readonly Dictionary<int, float> FullTried = new Dictionary<int, float>();

        // instance id → Time.time of the last "why" announce — same troll must not flood the log
        private static readonly Dictionary<int, float> WhySaid = new Dictionary<int, float>();

        // wander watchdog bookkeeping — see Watch
        private static readonly Dictionary<int, KeyValuePair<float, Vector3>> Seen = new Dictionary<int, KeyValuePair<float, Vector3>>();

        private static readonly HashSet<int> BusyInWindow = new HashSet<int>();
        private const float ResumeWindowSeconds = 60f;
        private static float _next;
        private static float _dueUntil;
        private static Player _player;

        private static string Shown(Character c)
        {
            return TrollTaming.Tag(c);
        }

        /// <summary>
        /// For the next ResumeWindowSeconds, idle own trolls start farming without the
        /// usual wait; failed-unload timers are cleared.
        /// </summary>
        internal static void ResumeNow(string why)
        {
            _dueUntil = Time.time + ResumeWindowSeconds;
            FullTried.Clear();
            ModLog.Info("TrollIdle: " + why + " - idle own trolls start farming at once (next " + ResumeWindowSeconds.ToString("0") + " s)");
        }

        /// <summary>
        /// Lets a failed unload be retried about 20 s from now instead of after
        /// RetryFullSeconds.
        /// </summary>
        internal static void RetrySoon(Character c)
        {
            // Backdates the failure so the RetryFullSeconds window ends 20 s from now.
            if (c != null) FullTried[c.GetInstanceID()] = Time.time - RetryFullSeconds + 20f;
        }

        /// <returns>The result.</returns>
        internal static int Tick()
        {
            if (Time.time < _next || !ModSettings.On) return 0;
            _next = Time.time + 1.0f;
            // A change of local player, including a new login after logout, opens the resume
            // window once.
            if (Player.m_localPlayer != _player)
            {
                _player = Player.m_localPlayer;
                if (_player != null) ResumeNow("login of " + _player.GetPlayerName());
            }

            int sent = 0;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead() || !c.IsTamed() || !TrollTaming.IsTroll(c)) continue;
                ZNetView view = c.GetComponent<ZNetView>();
                if (view == null || !view.IsValid() || !view.IsOwner()) continue;

                int key = c.GetInstanceID();
                // Called only for its side effect; the return value is not used.
                TrollRegistry.IdOf(c);

                // already on its way home: not "idle" — must not count against the wander watchdog
                if (TrollReturn.Check(c, c.GetComponent<MonsterAI>()))
                {
                    Since.Remove(key);
                    continue;
                }

                string busy = BusyReason(c);
                Watch(c, key, busy == null);
                bool full = BackpackStore.IsFullCached(view.GetZDO(), 5f);
                float tried;
                bool retryDue = FullTried.TryGetValue(key, out tried)
                                && Time.time - tried < RetryFullSeconds;
                IdleGate gate = IdleRules.Gate(busy, full, retryDue);
                // Any gate other than Continue resets the idle clock, so the full AutoFarmSeconds
                // wait starts again afterwards.
                if (gate != IdleGate.Continue) Since.Remove(key);

                if (gate == IdleGate.Blocked)
                {
                    // full backpack, blocked by an existing job — say why, at most every 30 s per troll
                    float said;
                    if (full && busy != null && (!WhySaid.TryGetValue(key, out said) || Time.time - said > 30f))
                    {
                        WhySaid[key] = Time.time;
                        ModLog.Info("TrollIdle: " + Shown(c) + " has a full backpack but is not sent to the depot: " + busy);
                    }
                    continue;
                }

                if (gate == IdleGate.Unload)
                {
                    // Stamped before Send, so a failed unload is not retried until
                    // RetryFullSeconds have passed.
                    FullTried[key] = Time.time;
                    if (!TrollOrderService.Send(new UnloadCommand(c))) continue; // unreachable now — retried after RetryFullSeconds
                    sent++;
                    ModLog.Info("TrollIdle: " + Shown(c) + " has a full backpack - walks to the depot on its own");
                    // At most one order per tick across all trolls; later trolls wait for the next
                    // second.
                    break;
                }

                // idle — count how long
                float first;
                // The first idle tick only starts the clock; farming can start on the next tick at
                // the earliest.
                if (!Since.TryGetValue(key, out first)) { Since[key] = Time.time; continue; }
                bool login = Time.time < _dueUntil; // world just (re)loaded: farm again at once
                bool wasFarming = view.GetZDO().GetBool("stt_farming", false); // re-created: farming was saved — resume at once
                if (!login && !wasFarming && Time.time - first < ModSettings.AutoFarmSeconds.Value) continue;
                Since.Remove(key);

                // farm with the troll's saved focus
                string focus = Ui.TrollFocus.Normalize(view.GetZDO().GetString("stt_focus", ""));
                ModLog.Info("TrollIdle: " + TrollTaming.Tag(c) + (login ? " goes back to work (login / slippers on)" : wasFarming ? " was farming before it was re-created - goes back to work" : " had no job for " + ModSettings.AutoFarmSeconds.Value.ToString("0") + " s") + " - farms on its own (focus '" + focus + "')");
                // A failed send also stops the loop for this tick, and the idle clock is already
                // cleared for this troll.
                if (!TrollOrderService.Send(new FarmFocusCommand(c, focus, true))) break; // retried next tick
                sent++;
                break;
            }

            // The tables are cleared instead of pruned, which restarts idle and retry timers for
            // every troll.
            if (Since.Count > 200) Since.Clear();
            if (FullTried.Count > 200) FullTried.Clear();
            if (WhySaid.Count > 200) WhySaid.Clear();
            return sent;
        }

        /// <summary>
        /// Wander watchdog: at least 10 s apart, compares the troll's position with the
        /// last sample and warns when IdleRules says it wandered without a job.
        /// </summary>
        private static void Watch(Character c, int id, bool noJob)
        {
            // Marks the troll as busy at some point in the current sample window, even if it is
            // idle again by the time the window closes.
            if (!noJob) BusyInWindow.Add(id);
            KeyValuePair<float, Vector3> since;
            if (!Seen.TryGetValue(id, out since))
            {
                Seen[id] = new KeyValuePair<float, Vector3>(Time.time, c.transform.position);
                return;
            }

            float jobless = Time.time - since.Key;
            // The sample is kept until 10 s have passed, so the distance is measured over at least
            // 10 s.
            if (jobless < IdleRules.WanderSeconds) return;

            Vector3 keptDelta = c.transform.position - since.Value;
            // Only horizontal movement counts, so height changes from terrain do not add to the
            // distance.
            keptDelta.y = 0f;
            Seen[id] = new KeyValuePair<float, Vector3>(Time.time, c.transform.position);

            bool busyEarlier = BusyInWindow.Remove(id);
            if (Seen.Count > 200) { Seen.Clear(); BusyInWindow.Clear(); }

            if (!IdleRules.Wanders(!noJob || busyEarlier, keptDelta.magnitude, jobless)) return;

            ZDO zdo = c.GetComponent<ZNetView>() != null ? c.GetComponent<ZNetView>().GetZDO() : null;
            bool patrol = zdo != null && zdo.GetBool(ZDOVars.s_patrol, false);
            ModLog.Warn("TrollIdle: " + Shown(c) + " wanders - moved " + keptDelta.magnitude.ToString("F0") + " m in " + jobless.ToString("F0") + " s with no job (at " + c.transform.position.ToString("F0") + ", patrol point " + (patrol ? "set" : "none") + ", slippers " + TrollHome.OwnerWears(c).ToString() + ")");
        }

        /// <summary>Why the troll is busy, or null when it has no job.</summary>
        /// <returns>The result.</returns>
        private static string BusyReason(Character c)
        {
            MonsterAI ai = c.GetComponent<MonsterAI>();
            if (ai == null) return "no MonsterAI";
            TrollFarmer farmer = c.GetComponent<TrollFarmer>();
            return IdleRules.BusyReason(farmer != null, farmer != null && farmer.Unloading, c.GetComponent<TrollArrival>() != null, TrollHome.OwnerWears(c), ai.GetFollowTarget() != null, ai.GetTargetCreature() != null);
        }
    }
}

namespace SteveTheTroll.Features.Trolls.Home.Infrastructure
{
    using HarmonyLib;
    using KydlCore.Common;
    using SteveTheTroll.Configuration;
    using SteveTheTroll.Features.Hubs.Infrastructure;
    using SteveTheTroll.Features.Trolls.Farming.Infrastructure;
    using SteveTheTroll.Features.Trolls.Orders.Commands;
    using SteveTheTroll.Features.Trolls.Orders.Infrastructure;
    using SteveTheTroll.Features.Trolls.Registry.Infrastructure;
    using SteveTheTroll.Features.Trolls.Taming.Infrastructure;
    using SteveTheTroll.Presentation.Notifications;
    using SteveTheTroll.Ui;
    using System;
    using System.Collections.Generic;
    using UnityEngine;
    using UnityEngine.SceneManagement;

    internal static class TrollHome
    {
        // BaseAI.SetPatrolPoint() is protected.
        private static readonly System.Action<BaseAI, Vector3> SetPatrolAt = AccessTools.MethodDelegate<System.Action<BaseAI, Vector3>>(AccessTools.Method(typeof(BaseAI), "SetPatrolPoint", new[] { typeof(Vector3) }));

        private static readonly HashSet<int> Sent = new HashSet<int>();
        private static float _next;
        /// <summary>
        /// Starts true so that a first tick without the slippers counts as a change and logs it.
        /// </summary>
        private static bool _wore = true;

        /// <summary>
        /// True when this troll may work away from the bed right now: either it is not
        /// your troll, or you wear the slippers.
        /// </summary>
        internal static bool OwnerWears(Character troll)
        {
            Player local = Player.m_localPlayer;
            if (local == null || TrollTaming.Owner(troll) != local.GetPlayerID()) return true;
            return TrollTaming.Wears(local);
        }

        /// <summary>
        /// True while a random event (a raid) is active.
        /// </summary>
        internal static bool Raid()
        {
            return RandEventSystem.HaveActiveEvent();
        }

        /// <summary>
        /// Takes your own idle trolls home whenever you are not wearing the slippers —
        /// also trolls that were told to follow before: with the slippers off, your
        /// trolls go to the bed. Put the slippers back on and they resume what they
        /// were doing.
        /// </summary>
        internal static int Tick()
        {
            if (Time.time < _next || !ModSettings.On) return 0;
            _next = Time.time + 1.0f;
            Player player = Player.m_localPlayer;
            if (player == null) return 0;
            bool wears = TrollTaming.Wears(player);
            if (wears != _wore)
            {
                _wore = wears;
                ModLog.Info("TrollHome: " + player.GetPlayerName() + (wears ? " wears the slippers again - trolls work as usual" : " took the slippers off - own trolls go to the bed"));
                if (wears) TrollIdle.ResumeNow("slippers on again");
            }

            if (wears)
            {
                // Wearing the slippers forgets every sent troll, so the next time they come off
                // each troll is sent home again.
                Sent.Clear();
                return 0;
            }

            int sent = 0;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead() || !c.IsTamed() || !TrollTaming.IsTroll(c)) continue;
                if (TrollTaming.Owner(c) != player.GetPlayerID()) continue;

                ZNetView view = c.GetComponent<ZNetView>();
                MonsterAI ai = c.GetComponent<MonsterAI>();
                if (ai == null || view == null || !view.IsValid() || !view.IsOwner()) continue;

                int key = c.GetInstanceID();
                if (Sent.Contains(key))
                {
                    // already sent: only re-issue if they fell back into following someone
                    if (ai.GetFollowTarget() == null) continue;
                    TrollTaming.StopFollow(ai);
                    ModLog.Info("TrollHome: " + TrollTaming.Tag(c) + " was told to follow without slippers - goes back to the bed");
                    Sent.Remove(key);
                }

                // Marked before Send, so a failed send is not retried each second unless the troll
                // starts following again.
                Sent.Add(key);
                TrollTaming.StopFollow(ai);
                if (TrollOrderService.Send(new SendHomeCommand(c)))
                {
                    sent++;
                    Notify.Show(Loc.T("stevethetroll_home_noslippers", TrollOrders.Shown(c)), Notify.Kind.Good);
                }
            }

            return sent;
        }

        /// <summary>
        /// The logout pass for trolls that are NOT loaded right now: every tamed troll ZDO
        /// of yours that the loaded pass did not handle is moved to a free spot around its
        /// hub, or around your BED when it has none.
        /// </summary>
        private static int Unloaded(long me, Vector3 bed, bool hasBed, int already)
        {
            ZDOMan zdos = ZDOMan.instance;
            if (zdos == null) return 0;

            List<ZDO> all = new List<ZDO>();
            int cursor = 0;
            // Hard cap of 10001 pages, so the gather cannot loop forever if the iterator never
            // reports completion.
            for (int pages = 0; pages <= 10000; pages++)
            {
                if (zdos.GetAllZDOsWithPrefabIterative("Troll", all, ref cursor)) break;
            }

            int moved = 0;
            foreach (ZDO z in all)
            {
                // Done is filled by the loaded pass in the prefix and cleared after this call, so
                // it only holds entries during one logout.
                if (z == null || Done.Contains(z.m_uid)) continue; // the loaded pass already handled this one
                if (!z.GetBool(ZDOVars.s_tamed, false)) continue;
                if (z.GetLong("stt_owner", 0L) != me) continue;
                // A ZDO owned by another client is not changed here; one with no owner at all is
                // taken over and moved.
                if (z.HasOwner() && !z.IsOwner())
                {
                    ModLog.Info("TrollHome: logout - unloaded troll " + z.GetString(ZDOVars.s_tamedName, "?") + " is run by another client - left");
                    continue;
                }

                // A missing health value counts as alive, defaulting to 1.
                if (z.GetFloat(ZDOVars.s_health, 1f) <= 0f) continue;
                Vector3 home = z.GetPosition();
                HubInfo hub = HubRegistry.For(me, home, z.GetInt("stt_hub_assign", 0));
                if (hub == null && !hasBed) continue; // no hub, no bed: leave them be
                Vector3 anchor = hub != null ? hub.Pos : bed;
                // The index continues after the loaded trolls, so loaded and unloaded trolls take
                // different free spots around the same anchor.
                Vector3 spot = TrollHomeSpot.Spot(anchor, already + moved);
                z.SetPosition(spot);
                // Clearing follow and patrol with the position keeps the troll from walking back
                // to its old place when loaded again.
                z.Set(ZDOVars.s_follow, "");
                z.Set(ZDOVars.s_patrolPoint, spot);
                z.Set(ZDOVars.s_patrol, false);
                TrollRegistry.MovedTo(z.GetString("stt_id", ""), spot);
                moved++;
                ModLog.Info("TrollHome: logout - unloaded " + z.GetString(ZDOVars.s_tamedName, "?") + " moved from " + home.ToString("F0") + " (" + Vector3.Distance(home, anchor).ToString("F0") + " m from the " + (hub != null ? hub.Name : "bed") + ") to " + spot.ToString("F1"));
            }

            ModLog.Verbose("TrollHome: logout - " + all.Count + " troll ZDO(s) known here, " + moved + " unloaded own one(s) moved");
            return moved;
        }

        /// <summary>
        /// The logout prefix: before the profile is saved, your own loaded trolls are
        /// moved to free spots around their hub, or around your BED, together with their
        /// ZDO; then the unloaded ones follow.
        /// </summary>
        [HarmonyPatch(typeof(Game), nameof(Game.SavePlayerProfile), new[] { typeof(bool) })]
        internal static class Logout
        {
            internal static void Prefix()
            {
                Player local = Player.m_localPlayer;
                PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
                bool hasBed = profile != null && profile.HaveCustomSpawnPoint();
                // With hubs off and no bed there is no anchor at all; with hubs on, trolls without
                // a hub are skipped one by one further down.
                if (local == null || (!hasBed && !ModSettings.HubsOn)) return; // no hub, no bed: no rescue

                Vector3 bed = hasBed ? profile.GetCustomSpawnPoint() : Vector3.zero;
                int idx = 0;
                foreach (Character c in Character.GetAllCharacters())
                {
                    if (c == null || c.IsDead() || !c.IsTamed() || !TrollTaming.IsTroll(c)) continue;
                    if (TrollTaming.Owner(c) != local.GetPlayerID()) continue;
                    ZNetView view = c.GetComponent<ZNetView>();
                    MonsterAI ai = c.GetComponent<MonsterAI>();
                    if (ai == null || view == null || !view.IsValid() || !view.IsOwner()) continue;

                    // a farming brain must stop before their ZDO moves
                    TrollFarmer farmer = c.GetComponent<TrollFarmer>();
                    // Destroyed first so the farming component cannot steer the troll during or
                    // after the move.
                    if (farmer != null) UnityEngine.Object.Destroy(farmer);

                    // around the hub when they have one, around the bed otherwise
                    Vector3 anchor;
                    // Falls back to the bed only when one exists; with no hub and no bed the troll
                    // stays where it is.
                    if (!HubRegistry.Anchor(c, bed, out anchor) && !hasBed) continue;
                    Vector3 spot = TrollHomeSpot.Spot(anchor, idx);

                    // cancel the open follow BEFORE the move
                    TrollTaming.StopFollow(ai);
                    // move the instance AND its ZDO
                    c.transform.position = spot;
                    // The rigidbody is moved too, otherwise physics could put the transform back
                    // on the next step.
                    Rigidbody body = c.GetComponent<Rigidbody>();
                    if (body != null) body.position = spot;
                    view.GetZDO().SetPosition(spot);
                    // the patrol point follows the new position — never leave an old one behind
                    if (SetPatrolAt != null) SetPatrolAt(ai, spot);

                    idx++;
                    // The logged distance is to the bed even when the anchor was a hub, and is
                    // measured from zero when there is no bed.
                    ModLog.Info("TrollHome: logout - " + TrollTaming.Tag(c) + " put near the bed at " + spot.ToString("F1") + " (" + Vector3.Distance(spot, bed).ToString("F0") + " m)");
                    ZDO zdo = view.GetZDO();
                    if (zdo != null) Done.Add(zdo.m_uid);
                }

                idx += Unloaded(local.GetPlayerID(), bed, hasBed, idx);
                // Cleared here so the next logout starts with an empty set.
                Done.Clear();
            }
        }

        // ZDOs handled by the loaded pass — the unloaded pass must skip them.
        private static readonly HashSet<ZDOID> Done = new HashSet<ZDOID>();
    }
}

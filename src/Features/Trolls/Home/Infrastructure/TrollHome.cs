using System;
using System.Collections.Generic;
using SteveTheTroll.Configuration;
using SteveTheTroll.Features.Hubs.Infrastructure;
using SteveTheTroll.Features.Trolls.Farming.Infrastructure;
using SteveTheTroll.Features.Trolls.Orders.Commands;
using SteveTheTroll.Features.Trolls.Orders.Infrastructure;
using SteveTheTroll.Features.Trolls.Registry.Infrastructure;
using SteveTheTroll.Features.Trolls.Taming.Infrastructure;
using SteveTheTroll.Presentation.Notifications;
using KydlCore.Common;
using HarmonyLib;
using UnityEngine;

namespace SteveTheTroll.Features.Trolls.Home.Infrastructure
{
    // The bed: while the owner wears the slippers, own trolls work as usual; taking the
    // slippers off sends them home. At logout the owner's trolls, loaded and unloaded, are
    // put near their hub or the bed.
    internal static class TrollHome
    {
        private const float TickSeconds = 1.0f;

        private static float _next;
        /// <summary>
        /// Starts true, so a player who logs in without slippers gets the "took off" line on the
        /// first tick.
        /// </summary>
        private static bool _wore = true;
        /// <summary>
        /// Instance ids of trolls sent home since the slippers came off.
        /// </summary>
        private static readonly HashSet<int> Sent = new HashSet<int>();
        // Trolls the logout already moved - the unloaded scan skips them.
        private static readonly HashSet<ZDOID> Done = new HashSet<ZDOID>();

        // BaseAI.SetPatrolPoint(Vector3) is not public; it is called through this delegate.
        private static readonly Action<BaseAI, Vector3> SetPatrolAt =
            AccessTools.MethodDelegate<Action<BaseAI, Vector3>>(
                AccessTools.Method(typeof(BaseAI), nameof(MonsterAI.SetPatrolPoint),
                                   new[] { typeof(Vector3) }));

        internal static bool OwnerWears(Character troll)
        {
            Player player = Player.m_localPlayer;
            // Without a local player, or for another player's troll, this counts as worn, so such
            // trolls are never sent home for it.
            if (player == null || TrollTaming.Owner(troll) != player.GetPlayerID())
                return true;
            return TrollTaming.Wears(player);
        }

        // True while a random event (a raid) is active.
        internal static bool Raid() => RandEventSystem.HaveActiveEvent();

        // Called often, works once a second; returns the number of trolls sent home.
        internal static int Tick()
        {
            // The next tick is set only while the mod is on, so switching it on takes effect at
            // once.
            if (Time.time < _next || !ModSettings.On)
                return 0;
            _next = Time.time + TickSeconds;

            Player player = Player.m_localPlayer;
            if (player == null)
                return 0;

            bool wearing = TrollTaming.Wears(player);
            // Logged once per change, not every tick.
            if (wearing != _wore)
            {
                _wore = wearing;
                ModLog.Info("TrollHome: " + player.GetPlayerName()
                            + (wearing ? " wears the slippers again - trolls work as usual"
                               : " took the slippers off - own trolls go to the bed"));
                if (wearing)
                    TrollIdle.ResumeNow("slippers on again");
            }
            if (wearing)
            {
                // Emptied so that every troll is sent again the next time the slippers come off.
                Sent.Clear();
                return 0;
            }

            int sent = 0;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead() || !c.IsTamed() || !TrollTaming.IsTroll(c) || TrollTaming.Owner(c) != player.GetPlayerID())
                    continue;
                ZNetView view = c.GetComponent<ZNetView>();
                MonsterAI ai = c.GetComponent<MonsterAI>();
                if (ai == null || view == null || !view.IsValid() || !view.IsOwner())
                    continue;

                int id = c.GetInstanceID();
                // A troll already sent is skipped each tick unless it follows someone again. Then
                // its follow is stopped and it is sent once more.
                if (Sent.Contains(id))
                {
                    // Already sent: only one told to follow again is sent home once more.
                    if (ai.GetFollowTarget() == null)
                        continue;
                    TrollTaming.StopFollow(ai);
                    ModLog.Info("TrollHome: " + TrollTaming.Tag(c) + " was told to follow without slippers - goes back to the bed");
                    // Removed and added again just below, so it stays in Sent and shares the send
                    // path.
                    Sent.Remove(id);
                }
                Sent.Add(id);
                // Follow stops before the order goes out.
                TrollTaming.StopFollow(ai);
                // The notice shows only when the order is accepted. A refused troll still stays in
                // Sent, so it is not tried again until the slippers go on and off or it follows
                // someone.
                if (TrollOrderService.Send(new SendHomeCommand(c)))
                {
                    sent++;
                    Notify.Show(Loc.T("stevethetroll_home_noslippers", TrollOrders.Shown(c)), Notify.Kind.Good);
                }
            }
            return sent;
        }

        // Logout: puts the owner's unloaded trolls near their hub or the bed. `already` =
        // trolls placed before, so the spots go on from there.
        private static int Unloaded(long me, Vector3 bed, bool hasBed, int already)
        {
            ZDOMan manager = ZDOMan.instance;
            if (manager == null)
                return 0;
            List<ZDO> zdos = new List<ZDO>();
            int offset = 0;
            // Each call adds a batch to zdos and returns true when the scan is done. The guard
            // stops after 10001 calls, leaving a partial list if the scan never finishes.
            for (int guard = 0; guard <= 10000; guard++)
            {
                if (manager.GetAllZDOsWithPrefabIterative("Troll", zdos, ref offset))
                    break;
            }
            int moved = 0;
            foreach (ZDO zdo in zdos)
            {
                // Trolls the loaded pass moved are skipped, so none is placed twice.
                if (zdo != null && Done.Contains(zdo.m_uid))
                    continue;
                if (zdo == null || !zdo.GetBool(ZDOVars.s_tamed) || zdo.GetLong("stt_owner") != me)
                    continue;
                // A ZDO another client runs is left to that client. Only unowned or own ones are
                // moved.
                if (zdo.HasOwner() && !zdo.IsOwner())
                {
                    ModLog.Info("TrollHome: logout - unloaded troll " + zdo.GetString(ZDOVars.s_tamedName, "?")
                                + " is run by another client - left");
                    continue;
                }
                // A missing health reads as 1, so only a stored health of zero or less is skipped.
                if (zdo.GetFloat(ZDOVars.s_health, 1f) <= 0f)
                    continue;
                Vector3 from = zdo.GetPosition();
                // Its hub if it has one, else its owner's bed. Neither - it stays where it is.
                HubInfo hub = HubRegistry.For(me, from, zdo.GetInt("stt_hub_assign"));
                if (hub == null && !hasBed)
                    continue;
                Vector3 at = hub != null ? hub.Pos : bed;
                // Spot numbers continue after the loaded trolls, so unloaded ones don't take the
                // same places.
                Vector3 to = TrollHomeSpot.Spot(at, already + moved);
                zdo.SetPosition(to);
                // No follow target and the patrol point at the new spot, so it is not pulled back.
                zdo.Set(ZDOVars.s_follow, "");
                zdo.Set(ZDOVars.s_patrolPoint, to);
                zdo.Set(ZDOVars.s_patrol, false);
                // Keeps the registry's position in step with the ZDO.
                TrollRegistry.MovedTo(zdo.GetString("stt_id"), to);
                moved++;
                ModLog.Info("TrollHome: logout - unloaded " + zdo.GetString(ZDOVars.s_tamedName, "?") + " moved from " + from.ToString("F0")
                            + " (" + Vector3.Distance(from, at).ToString("F0") + " m from the " + (hub != null ? hub.Name : "bed")
                            + ") to " + to.ToString("F1"));
            }
            ModLog.Verbose("TrollHome: logout - " + zdos.Count + " troll ZDO(s) known here, "
                           + moved + " unloaded own one(s) moved");
            return moved;
        }

        internal static class Logout
        {
            /// <summary>
            /// As a Harmony prefix, it runs before the patched logout method.
            /// </summary>
            internal static void Prefix()
            {
                Player player = Player.m_localPlayer;
                PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
                bool hasBed = profile != null && profile.HaveCustomSpawnPoint();
                // Nothing to do without a bed and without hubs.
                if (player == null || (!hasBed && !ModSettings.HubsOn))
                    return;

                Vector3 bed = hasBed ? profile.GetCustomSpawnPoint() : Vector3.zero;
                int moved = 0;
                // Every troll moved here is recorded, so the unloaded scan skips it.
                foreach (Character c in Character.GetAllCharacters())
                {
                    if (c == null || c.IsDead() || !c.IsTamed() || !TrollTaming.IsTroll(c) || TrollTaming.Owner(c) != player.GetPlayerID())
                        continue;
                    ZNetView view = c.GetComponent<ZNetView>();
                    MonsterAI ai = c.GetComponent<MonsterAI>();
                    if (ai == null || view == null || !view.IsValid() || !view.IsOwner())
                        continue;
                    // A farming job ends at logout.
                    TrollFarmer job = c.GetComponent<TrollFarmer>();
                    // The farming job is removed before the troll is moved.
                    if (job != null)
                        UnityEngine.Object.Destroy(job);
                    // Its hub if it has one, else its owner's bed.
                    if (!HubRegistry.Anchor(c, bed, out Vector3 at) && !hasBed)
                        continue;
                    Vector3 to = TrollHomeSpot.Spot(at, moved);
                    TrollTaming.StopFollow(ai);
                    c.transform.position = to;
                    // The rigidbody is moved as well as the transform.
                    Rigidbody body = c.GetComponent<Rigidbody>();
                    if (body != null)
                        body.position = to;
                    // The ZDO position and the patrol point move too, so the troll is not
                    // pulled back to where it was.
                    view.GetZDO().SetPosition(to);
                    SetPatrolAt?.Invoke(ai, to);
                    ModLog.Info("TrollHome: logout - " + TrollTaming.Tag(c) + " put near the bed at " + to.ToString("F1")
                                + " (" + Vector3.Distance(to, bed).ToString("F0") + " m)");
                    ZDO logOutZdo = view.GetZDO();
                    if (logOutZdo != null)
                        Done.Add(logOutZdo.m_uid);
                    moved++;
                }
                // Passing moved continues the spot numbering from the loaded trolls.
                moved += Unloaded(player.GetPlayerID(), bed, hasBed, moved);
                // Emptied so the next logout starts fresh.
                Done.Clear();
            }
        }
    }
}

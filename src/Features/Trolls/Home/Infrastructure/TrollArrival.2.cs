/*
 * Walks a tamed troll to a player and then parks it there, and heals the local player's tamed
 * trolls that stand near the player's bed or own hubs. TrollArrival.Begin attaches the component
 * to the troll and makes the player its follow target. Update then checks twice a second until the
 * troll is close or the walk times out; at that point it stops the follow, sets a patrol point and
 * removes itself. TrollBedHeal.Tick limits itself to one heal pass per second however often it is
 * called, keeping its timers in static fields shared by every call.
 */
using System.Collections.Generic;
using KydlCore.Common;
using SteveTheTroll.Configuration;
using SteveTheTroll.Features.Hubs.Infrastructure;
using SteveTheTroll.Features.Trolls.Home.Domain;
using SteveTheTroll.Features.Trolls.Orders.Infrastructure;
using SteveTheTroll.Features.Trolls.Taming.Domain;
using SteveTheTroll.Features.Trolls.Taming.Infrastructure;
using SteveTheTroll.Presentation.Notifications;
using UnityEngine;

namespace SteveTheTroll.Features.Trolls.Home.Infrastructure
{
    internal sealed class TrollArrival : MonoBehaviour
    {
        /// <summary>
        /// A troll within 5 m of the player counts as arrived, measured as the full 3D distance
        /// between the two transforms.
        /// </summary>
        private const float ArriveMetres = 5f;
        /// <summary>
        /// After 180 s the walk ends where the troll stands, even if it is still far away, and no
        /// notification is shown.
        /// </summary>
        private const float GiveUpSeconds = 180f;
        private const float CheckSeconds = 0.5f;

        private MonsterAI _ai;
        private Player _player;
        /// <summary>
        /// _start is Time.time at Begin. _next is the earliest Time.time a check may run; it starts
        /// at 0, so the first Update checks at once.
        /// </summary>
        private float _start;
        private float _next;

        private void Update()
        {
            if (Time.time < _next) return;
            _next = Time.time + CheckSeconds;

            // Either reference compares equal to null once its Unity object is destroyed. The
            // component then removes itself without stopping the follow.
            if (_player == null || _ai == null)
            {
                ModLog.Verbose("TrollArrival: " + TrollTaming.Tag(this) + " lost its player / AI - done");
                Destroy(this);
                return;
            }

            float distance = Vector3.Distance(transform.position, _player.transform.position);
            // Example: a walk started at t = 10 and checked at t = 190.5 gives 180.5 > 180, so the
            // troll stops even if it is still 7 m away.
            bool timeout = Time.time - _start > GiveUpSeconds;

            if (distance > ArriveMetres && !timeout)
                return;

            // Following is stopped before the patrol point is set, so the troll holds its current
            // spot instead of trailing the player.
            TrollTaming.StopFollow(_ai);
            _ai.SetPatrolPoint();

            ModLog.Info("TrollArrival: " + TrollTaming.Tag(this)
                + (timeout
                    ? " gave up walking after " + GiveUpSeconds + " s"
                    : " arrived (" + distance.ToString("F1") + " m)")
                + " - stays and waits for orders");

            // The notice appears only on arrival, not on timeout, and only when the troll walked
            // to the local player.
            if (!timeout && _player == Player.m_localPlayer)
                Notify.Show(
                    Loc.T("stevethetroll_troll_waits", Shown()),
                    Notify.Kind.Good);

            // Removing the component ends the polling, so a new walk needs another Begin.
            Destroy(this);
        }

        /// <summary>
        /// Returns null and leaves the troll alone when the troll, its MonsterAI or the player is
        /// missing. Otherwise it returns the attached component, already walking.
        /// </summary>
        internal static TrollArrival Begin(Character troll, Player player)
        {
            // A null troll gives a null AI, so the check below also guards the later
            // troll.gameObject access.
            MonsterAI ai = troll != null ? troll.GetComponent<MonsterAI>() : null;
            if (ai == null || player == null)
            {
                ModLog.Warn("TrollArrival: no AI / player - the troll stays where it is");
                return null;
            }

            TrollArrival arrival = troll.gameObject.AddComponent<TrollArrival>();
            arrival._player = player;
            arrival._ai = ai;
            arrival._start = Time.time;

            ai.SetFollowTarget(player.gameObject);

            ModLog.Info("TrollArrival: " + TrollTaming.Tag(troll) + " walks to " + player.GetPlayerName()
                        + " (" + Vector3.Distance(troll.transform.position, player.transform.position).ToString("F1")
                        + " m)");
            return arrival;
        }

        private string Shown()
        {
            return TrollTaming.ShownName(this);
        }
    }

    internal static class TrollBedHeal
    {
        private const float TickSeconds = 1f;
        private static float _next;
        private static float _nextLog;

        /// <summary>
        /// True when the horizontal offset to the bed (if there is one) or to any hub falls within
        /// range. range2 is the squared range computed in Tick.
        /// </summary>
        private static bool InRange(Vector3 at, Vector3 bed, bool hasBed,
            IList<HubInfo> hubs, float range2)
        {
            if (hasBed && HomeRules.InHealRange(at.x - bed.x, at.z - bed.z, range2))
                return hasBed;

            if (hubs != null)
                foreach (HubInfo hub in hubs)
                {
                    if (HomeRules.InHealRange(at.x - hub.Pos.x, at.z - hub.Pos.z, range2))
                        return hubs != null;
                }

            return hubs == null && !hasBed && range2 < 0f;
        }

        /// <summary>
        /// Returns -1 if called again within a second. Returns 0 when there is no local player,
        /// healing is off, or there is neither a bed nor an own hub. Otherwise returns how many
        /// trolls were healed in this pass.
        /// </summary>
        internal static int Tick()
        {
            if (Time.time < _next) return -1;
            _next = Time.time + TickSeconds;

            Player player = Player.m_localPlayer;
            PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            if (player == null || ModSettings.BedHealPerSecond.Value <= 0f) return 0;

            bool hasBed = profile != null && profile.HaveCustomSpawnPoint();
            Vector3 bed = hasBed ? profile.GetCustomSpawnPoint() : Vector3.zero;
            long myId = player.GetPlayerID();
            // Hubs count only when hubs are switched on, and only those registered to this
            // player's ID.
            IList<HubInfo> hubs = ModSettings.HubsOn ? HubRegistry.Own(myId) : null;
            if (!hasBed && (hubs == null || hubs.Count == 0)) return 0;

            // Squared; measured in the horizontal plane.
            float range2 = ModSettings.BedHealRange.Value * ModSettings.BedHealRange.Value;
            int healed = 0;
            foreach (Character troll in Character.GetAllCharacters())
            {
                if (troll == null || troll.IsDead()) continue;
                if (!TamedTrollStats.IsTamedTroll(troll)) continue;
                if (TrollTaming.Owner(troll) != myId) continue;

                ZNetView view = troll.GetComponent<ZNetView>();
                // The heal is applied only on the client that owns the troll's network view, since
                // in Valheim the owner writes the object's state.
                if (view == null || !view.IsValid() || !view.IsOwner()) continue;

                Vector3 at = troll.transform.position;
                if (!InRange(at, bed, hasBed, hubs, range2)) continue;

                // TamingRules.BedHeal works out one one-second tick's worth of healing from
                // current health, max health and the per-second rate. A result of 0 or less skips
                // the troll and leaves it out of the count.
                float plus = TamingRules.BedHeal(troll.GetHealth(), troll.GetMaxHealth(), ModSettings.BedHealPerSecond.Value, TickSeconds);
                if (plus <= 0f) continue;
                troll.Heal(plus, false);
                healed++;

                // _nextLog is shared by all trolls, so at most one heal line is logged every 10 s,
                // and only while debug logging is on.
                if (Time.time >= _nextLog && ModLog.DebugOn)
                {
                    _nextLog = Time.time + 10f;
                    ModLog.Verbose("TrollBedHeal: " + TrollOrders.Shown(troll) + " +"
                        + plus.ToString("F0") + " HP at the bed (" + troll.GetHealth().ToString("F0")
                        + " / " + troll.GetMaxHealth().ToString("F0") + ")");
                }
            }

            return healed;
        }
    }
}

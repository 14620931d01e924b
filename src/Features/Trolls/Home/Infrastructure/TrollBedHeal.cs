/*
 * Heals the local player's tamed trolls near the player's spawn bed or one of their own hubs, once
 * per second. Tick gates itself on a timer and gathers the bed and hub positions. It then walks
 * every character, keeping living owned trolls this client runs; InRange decides distance and
 * TamingRules.BedHeal the amount.
 */
using System.Collections.Generic;
using KydlCore.Common;
using SteveTheTroll.Configuration;
using SteveTheTroll.Features.Hubs.Infrastructure;
using SteveTheTroll.Features.Trolls.Home.Domain;
using SteveTheTroll.Features.Trolls.Orders.Infrastructure;
using SteveTheTroll.Features.Trolls.Taming.Domain;
using SteveTheTroll.Features.Trolls.Taming.Infrastructure;
using UnityEngine;

namespace SteveTheTroll.Features.Trolls.Home.Infrastructure
{
    // Once a second, heals the local player's own tamed trolls that stand within the heal
    // range of the player's bed or of one of the player's own hubs, by the configured amount
    // per second. Only trolls this client runs are healed.
    internal static class TrollBedHeal
    {
        private const float TickSeconds = 1.0f;

        private static float _next;
        private static float _nextLog;

        /// <summary>
        /// Compares only the horizontal offsets (x and z) with the squared range, so a height
        /// difference does not matter; it returns true as soon as the bed or any hub is in range.
        /// </summary>
        private static bool InRange(Vector3 at, Vector3 bed, bool hasBed,
                                    IList<HubInfo> hubs, float range2)
        {
            if (hasBed && HomeRules.InHealRange(at.x - bed.x, at.z - bed.z, range2))
                return hasBed;
            if (hubs != null)
                foreach (HubInfo h in hubs)
                    if (HomeRules.InHealRange(at.x - h.Pos.x, at.z - h.Pos.z, range2))
                        return hubs != null;
            return hubs == null && !hasBed && range2 < 0f;
        }

        // Called often, works once a second; returns the number of trolls healed, -1 between ticks.
        internal static int Tick()
        {
            if (Time.time < _next)
                return -1;
            // The next tick is scheduled before the early exits, so a tick that finds no player or
            // healing switched off still waits a full second.
            _next = Time.time + TickSeconds;

            Player player = Player.m_localPlayer;
            PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            if (player == null || ModSettings.BedHealPerSecond.Value <= 0f)
                return 0;

            bool hasBed = profile != null && profile.HaveCustomSpawnPoint();
            // With no bed this zero vector is only a placeholder; InRange ignores it when hasBed
            // is false.
            Vector3 bed = hasBed ? profile.GetCustomSpawnPoint() : Vector3.zero;
            long me = player.GetPlayerID();
            List<HubInfo> hubs = ModSettings.HubsOn ? HubRegistry.Own(me) : null;
            // No logged bed and no own hub - nothing here heals anything.
            if (!hasBed && (hubs == null || hubs.Count == 0))
                return 0;

            float range = ModSettings.BedHealRange.Value;
            // The range is squared once so the range tests need no square root; a 10 m range
            // becomes 100.
            float range2 = range * range;
            int healed = 0;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead() || !TamedTrollStats.IsTamedTroll(c) || TrollTaming.Owner(c) != me)
                    continue;
                ZNetView view = c.GetComponent<ZNetView>();
                if (view == null || !view.IsValid() || !view.IsOwner())
                    continue;
                if (!InRange(c.transform.position, bed, hasBed, hubs, range2))
                    continue;

                float gain = TamingRules.BedHeal(c.GetHealth(), c.GetMaxHealth(),
                                                 ModSettings.BedHealPerSecond.Value, TickSeconds);
                // A gain of zero or less leaves the troll untouched and does not count it in the
                // returned total.
                if (gain <= 0f)
                    continue;
                c.Heal(gain, false);
                healed++;
                // This logs at most one line every ten seconds across all trolls, and only with
                // debug logging on.
                if (Time.time >= _nextLog && ModLog.DebugOn)
                {
                    _nextLog = Time.time + 10f;
                    ModLog.Verbose("TrollBedHeal: " + TrollOrders.Shown(c) + " +" + gain.ToString("F0") + " HP at the bed ("
                                + c.GetHealth().ToString("F0") + " / " + c.GetMaxHealth().ToString("F0") + ")");
                }
            }
            return healed;
        }
    }
}

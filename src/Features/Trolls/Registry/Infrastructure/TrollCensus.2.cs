using System.Collections.Generic;
using KydlCore.Common;
using UnityEngine;

namespace SteveTheTroll.Features.Trolls.Registry.Infrastructure
{
    /// <summary>
    /// How many trolls are around the player's bed, counted with an iterative
    /// ZDO scan spread over several frames.
    /// </summary>
    internal static class TrollCensus
    {
        private static readonly List<ZDO> Scan = new List<ZDO>();
        private const float RecountSeconds = 5f;

        private static int _index;
        private static int _extra;
        /// <summary>
        /// Stays -1 while there is no world, no player or no custom spawn point, so callers can
        /// tell unknown from zero.
        /// </summary>
        private static int _count = -1;          // -1: never finished a scan
        private static float _nextStart;
        private static bool _scanning;
        private static ZDOMan _for;

        /// <summary>The last finished count (trolls around the bed), plus the ones
        /// spawned since; -1 when never counted.</summary>
        internal static int Count => _count < 0 ? -1 : _count + _extra;

        /// <summary>A troll was spawned: add it to the running count so the next
        /// spawns see it without a rescan.</summary>
        internal static int Spawned()
        {
            // Before the first finished scan there is no base to add to, so the spawn is not
            // recorded.
            if (_count >= 0) _extra++;
            return Count;
        }

        /// <summary>Drives the iterative scan; true when a count just finished.</summary>
        internal static bool Tick()
        {
            ZDOMan zdoMan = ZDOMan.instance;
            Player player = Player.m_localPlayer;
            PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            if (zdoMan == null || player == null || profile == null || !profile.HaveCustomSpawnPoint())
            {
                // Cancels a scan in progress; the next valid tick starts fresh once _nextStart has
                // passed.
                _count = -1; _scanning = false;
                return false;
            }

            // A new world instance: throw the stale scan away.
            if (zdoMan != _for) { _for = zdoMan; _scanning = false; _count = -1; _nextStart = 0f; }

            if (!_scanning)
            {
                // A recount starts at most once every RecountSeconds after the last finished
                // count.
                if (Time.time < _nextStart) return false;
                _scanning = true;
                _index = 0;
                Scan.Clear();
            }

            // Returns false while the iterative scan still has ZDOs to visit, spreading the work
            // over frames; _index carries the position between calls.
            if (!zdoMan.GetAllZDOsWithPrefabIterative("Troll", Scan, ref _index)) return false;

            // The scan is done: count the ones in the bed's radius.
            Vector3 bed = profile.GetCustomSpawnPoint();
            // Compared squared to skip a square root per ZDO.
            float radius2 = Configuration.ModSettings.SpawnBedRadius.Value * Configuration.ModSettings.SpawnBedRadius.Value;
            int count = 0;
            foreach (ZDO zdo in Scan)
            {
                if (zdo == null) continue;
                Vector3 pos = zdo.GetPosition() - bed;
                // Height is dropped so the radius is a flat circle around the bed.
                pos.y = 0f;
                if (pos.sqrMagnitude <= radius2) count++;
            }
            if (count != _count + _extra)
                ModLog.Verbose($"TrollCensus: {count} troll(s) within {Configuration.ModSettings.SpawnBedRadius.Value} m of the bed ({Scan.Count} in the world)");

            _count = count;
            // The fresh count already includes trolls spawned before the scan ended, so the
            // running extra resets.
            _extra = 0;
            _scanning = false;
            _nextStart = Time.time + RecountSeconds;
            Scan.Clear();
            return true;
        }
    }
}

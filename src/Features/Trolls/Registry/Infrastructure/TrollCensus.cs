using System.Collections.Generic;
using KydlCore.Common;
using SteveTheTroll.Configuration;
using UnityEngine;

namespace SteveTheTroll.Features.Trolls.Registry.Infrastructure
{
    // How many trolls stand around this player's bed, counted from the ZDOs in the world
    // rather than from each troll's components.
    //
    // A full pass over them, GetAllZDOsWithPrefabIterative, may need several frames to get
    // through the world, so it is not one anyone waits on: a pass is started every few
    // seconds, and everyone else reads what the last one counted. One that has only just
    // spawned is allowed for straight away, so no two of them turn up one tick apart while
    // their own ZDO is still unseen.
    internal static class TrollCensus
    {
        // How long a finished pass is allowed to stand before another one is started.
        private const float RecountSeconds = 5f;

        /// <summary>
        /// Filled across frames by the iterative pass, so it must stay untouched until the pass
        /// reports done.
        /// </summary>
        private static readonly List<ZDO> Scan = new List<ZDO>();
        /// <summary>
        /// -1 means nothing counted yet. Count then reads -1 whatever _extra holds.
        /// </summary>
        private static int _count = -1;
        private static int _index;
        /// <summary>
        /// Spawns since the last finished pass. They are folded in when the next pass ends.
        /// </summary>
        private static int _extra;
        private static float _nextStart;
        private static bool _scanning;
        private static ZDOMan _for;

        // The standing count without starting or advancing a pass - -1 before one has
        // counted for the first time.
        internal static int Count { get { return _count >= 0 ? _count + _extra : -1; } }

        // One was just spawned; counted for, without waiting for the next pass to find out.
        internal static int Spawned()
        {
            // Before the first count a spawn is not recorded, since there is no number to add it
            // to.
            if (_count >= 0) _extra++;
            return Count;
        }

        // True once a pass has counted everyone this round; Count then gets the number.
        internal static bool Tick()
        {
            var zm = ZDOMan.instance;
            var player = Player.m_localPlayer;
            var profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            if (zm == null || player == null || profile == null || !profile.HaveCustomSpawnPoint())
            {
                _count = -1;
                _scanning = false;
                return false;
            }

            // A different ZDO manager means the world loaded again; the count starts over.
            if (zm != _for)
            {
                _for = zm;
                _scanning = false;
                _count = -1;
                // Zero lets the new world's first pass start straight away.
                _nextStart = 0f;
            }

            if (!_scanning)
            {
                // The next pass waits until RecountSeconds after the last one finished.
                if (Time.time < _nextStart) return false;
                _scanning = true;
                _index = 0;
                Scan.Clear();
            }

            // This is false while ZDOs remain; _index carries the progress into the next frame.
            if (!zm.GetAllZDOsWithPrefabIterative("Troll", Scan, ref _index)) return false;

            var bed = profile.GetCustomSpawnPoint();
            float r2 = ModSettings.SpawnBedRadius.Value * ModSettings.SpawnBedRadius.Value;
            int own = 0;
            foreach (var z in Scan)
            {
                if (z == null) continue;
                var d = z.GetPosition() - bed;
                // Only horizontal distance counts. Squared lengths avoid a square root per ZDO.
                d.y = 0f;
                if (d.sqrMagnitude <= r2) own++;
            }
            // Logged only when the number differs from what Count would have said.
            if (own != _count + _extra)
                ModLog.Verbose("TrollCensus: " + own + " troll(s) within " + ModSettings.SpawnBedRadius.Value +
                               " m of the bed (" + Scan.Count + " in the world)");

            _count = own;
            _extra = 0;
            _scanning = false;
            _nextStart = Time.time + RecountSeconds;
            Scan.Clear();
            return true;
        }
    }
}

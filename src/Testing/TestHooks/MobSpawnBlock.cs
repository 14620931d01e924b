using System.Diagnostics;
using System.Text;
using KydlCore.Common;
using UnityEngine;

namespace SteveTheTroll.Testing.TestHooks
{
    // <summary>
    // Refuses wild spawns near the player while armed, for the despawn test.
    // </summary>
    // <remarks>
    // Clearing the area and then planting the cages leaves a window in
    // which wild mobs can be spawned again near the player; while armed,
    // spawns inside the radius are skipped and logged.
    // </remarks>
    internal static class MobSpawnBlock
    {
        // <summary>
        // Safety ceiling so an exception between Arm and Disarm cannot
        // leave wild spawning disabled for the rest of the session.
        // </summary>
        internal const float MaxSeconds = 180;

        internal static int Blocked { get; private set; }

        internal static bool Active
        {
            // Disarm only zeroes the radius, and the time window is the ceiling. Either one ends
            // the block, and a radius of zero or less never counts as armed.
            get { return _radius > 0f && Time.time < _until; }
        }
        private static float _radius;
        private static float _until;
        private const int MaxReports = 40;
        private static int _reports;

        internal static void Arm(float radius)
        {
            // Counters are reset only on a fresh arm. Re-arming while active keeps the counts and
            // moves the window to MaxSeconds from now.
            if (!Active)
            {
                Blocked = 0;
                _reports = 0;
            }
            _radius = radius;
            _until = Time.time + MaxSeconds;
        }

        internal static void Disarm()
        {
            _radius = 0f;
        }

        // <summary>
        // Names every creature that materialises inside the radius, with
        // the position on the frame it appeared, so a run shows whether the
        // wild mob comes from a spawn pass or from somewhere else.
        // </summary>
        // <remarks>
        // Reports a bounded number per arm so a run cannot flood the log.
        // </remarks>
        internal static void ReportAppeared(Character c)
        {
            Player player = Player.m_localPlayer;
            // Players are never reported. After MaxReports (40) reports, nothing more is logged
            // until the next fresh arm.
            if (!Active || player == null || c == null
                || c.IsPlayer() || _reports >= MaxReports)
                return;
            Vector3 offset = c.transform.position - player.transform.position;
            // Height is dropped so the distance is horizontal, for example an offset of (30, 50,
            // 40) gives 50 m.
            offset.y = 0f;
            if (offset.magnitude > _radius)
                return;
            _reports++;
            var stack = new StringBuilder();
            // Skips this method and its direct caller, without file information, which is cheaper.
            var frames = new StackTrace(2, false);
            int kept = 0;
            foreach (StackFrame frame in frames.GetFrames() ?? new StackFrame[0])
            {
                System.Reflection.MethodBase m = frame.GetMethod();
                if (m == null)
                    continue;
                // The separator goes before every name but the first.
                if (kept++ > 0)
                    stack.Append(" <- ");
                stack.Append(m.DeclaringType?.Name).Append('.').Append(m.Name);
                // At most 9 names are kept, so one line stays readable.
                if (kept >= 9)
                    break;
            }
            ModLog.Info("MobSpawnBlock: creature appeared while armed: "
                + c.name
                + " at " + c.transform.position.ToString("F0")
                + ", " + offset.magnitude.ToString("F0")
                + " m from the player, frame " + Time.frameCount
                + ", created by " + stack);
        }

        // <summary>
        // false while a wild spawn should be skipped.
        // </summary>
        internal static bool Allows(SpawnSystem.SpawnData critter, Vector3 spawnPoint)
        {
            Player player = Player.m_localPlayer;
            // With no local player or no armed block, every spawn goes ahead.
            if (!Active || player == null)
                return true;
            Vector3 offset = spawnPoint - player.transform.position;
            offset.y = 0f;
            if (offset.magnitude > _radius)
                return true;

            // Counts across re-arms within one active window, like the report counter.
            Blocked++;
            ModLog.Info("MobSpawnBlock: spawn of "
                + (critter?.m_prefab != null ? critter.m_prefab.name : "?")
                + " at " + spawnPoint.ToString("F0")
                + " skipped, " + offset.magnitude.ToString("F0")
                + " m from the player (" + Blocked + " since armed)");
            return false;
        }
    }
}

using System.Collections.Generic;
using KydlCore.Common;
using UnityEngine;

namespace SteveTheTroll.Testing.TestHooks
{
    // <summary>
    // Keeps the area around the player wild-mob free once stt.clearMobs is
    // requested.
    // </summary>
    // <remarks>
    // The player may not be loaded yet when the command runs, so the first
    // sweep can find nothing. Half-second sweeps for a limited time after
    // arming catch creatures that appear later.
    // </remarks>
    internal sealed class MobClearWatch : MonoBehaviour
    {
        private const float PeriodSeconds = 0.5f;
        // <summary>
        // How long the watch holds the area wild-mob free after it is
        // armed.
        // </summary>
        private const float WatchForSeconds = 180;
        private float _expires;
        private float _next;
        private float _radius;
        internal int Removed { get; private set; }

        // <summary>
        // Arm the watch around the player according to the call.
        // </summary>
        // <param name="player">
        // The local player.
        // </param>
        // <param name="radius">
        // Surface distance in metres to clear, -1 for the whole instance.
        // </param>
        // <returns>
        // The wild-mob count removed by the sweep now, 0 while the player
        // has not loaded yet.
        // </returns>
        internal static int Arm(Player player, float radius)
        {
            // An existing watch is reused, so arming twice never adds a second sweeper; a re-arm
            // only resets the radius and the expiry.
            MobClearWatch watch = player.GetComponent<MobClearWatch>();
            if (watch == null)
                watch = player.gameObject.AddComponent<MobClearWatch>();
            watch._radius = radius;

            // The watch ends on its own instead of staying alive for the
            // whole session or until a test calls stt.reset.
            watch._expires = Time.time + WatchForSeconds;
            return watch.Sweep();
        }

        // <summary>
        // Stand the watch down when a test's own window is over.
        // </summary>
        internal static void Disarm(Player player)
        {
            MobClearWatch watch = player.GetComponent<MobClearWatch>();
            if (watch != null)
                Object.Destroy(watch);
        }

        private void Update()
        {
            // Expiry is checked before the period, so an expired watch never sweeps again.
            if (Time.time > _expires)
            {
                ModLog.Info(
                    "MobClearWatch: expired after "
                    + WatchForSeconds.ToString("F0")
                    + " s without stt.reset - "
                    + Removed
                    + " creature(s) removed in all");
                Object.Destroy(this);
                return;
            }

            // Arm does not reset _next. A new component sweeps on its first Update, while a
            // re-armed one keeps its old schedule.
            if (Time.time < _next)
                return;
            _next = Time.time + PeriodSeconds;

            Sweep();
        }

        /// <summary>
        /// Reused so a sweep every half second does not allocate. It is cleared per sweep, so it
        /// holds the names from the latest sweep only.
        /// </summary>
        private readonly List<string> _names = new List<string>();

        private int Sweep()
        {
            _names.Clear();
            // Read fresh on each sweep rather than kept from Arm; 0 until the player is loaded.
            Player player = Player.m_localPlayer;
            if (player == null)
                return 0;

            int removed = ArenaTestHooks.RemoveWildMobs(player, _radius, _names);
            if (removed > 0)
            {
                // Arm does not reset Removed, so the total covers every arm on this component.
                Removed += removed;
                ModLog.Info("MobClearWatch: "
                    + removed + " wild creature(s) removed within "
                    + _radius.ToString("F0") + " m of the player ("
                    + string.Join(", ", _names) + "; "
                    + Removed + " since armed)");
            }

            return removed;
        }
    }
}

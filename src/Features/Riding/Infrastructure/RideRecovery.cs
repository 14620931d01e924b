using KydlCore.Common;
using BepInEx;
using UnityEngine;
using SteveTheTroll.Configuration;
using SteveTheTroll.Features.Riding.Domain;
using SteveTheTroll.Features.Trolls.Home.Infrastructure;
using SteveTheTroll.Features.Trolls.Registry.Infrastructure;

namespace SteveTheTroll.Features.Riding.Infrastructure
{
    /// <summary>
    /// After the game closed during a ride, the mount file still names the troll for
    /// this player. Once that troll is loaded it is released, and the mount file is
    /// emptied when the rules say so.
    /// </summary>
    internal static class RideRecovery
    {
        private static Player _player;
        private static float _next;
        private static string _pending = "";

        internal static string Pending { get { return _pending; } }

        internal static string Last { get; private set; } = "";

        /// <summary>Once per second: notice a login that left a trace behind, and settle
        /// it once there is something to settle on. Returns the step taken, empty when
        /// there is nothing to do.</summary>
        internal static string Tick()
        {
            // Runs at most once a second. While the mod is off, the timer does not advance, so
            // work resumes on the first tick after it is switched on.
            if (Time.time < _next || !ModSettings.On) { return ""; }
            _next = Time.time + 1.0f;

            Player me = Player.m_localPlayer;
            // The mount file is read only when the local player changes (login, logout, another
            // character), not on every tick.
            if (me != _player)
            {
                _player = me;
                // Empty when the file is missing, unreadable or names no troll for this player id.
                _pending = me != null ? StoredTroll(me.GetPlayerID()) : "";
                if (_pending.Length > 0)
                {
                    ModLog.Info("RideRecovery: login of " + me.GetPlayerName() + " with a mount file for troll " + _pending + " (the game closed during a ride) - it is freed once it is loaded");
                }
            }
            if (me == null || _pending.Length == 0) { return ""; }

            long playerId = me.GetPlayerID();
            bool mounted = RideSession.Troll != null;
            // While a ride is running, the stored troll is not looked up. A null troll means it is
            // not loaded.
            Character troll = mounted ? null : TrollRegistry.FindLoaded(_pending);
            // Zero both when the troll is not loaded and when nobody rides it.
            long rider = troll != null ? RideSession.RiderOf(troll) : 0;
            return Apply(RideRules.OnLogin(true, mounted, troll != null, rider, playerId), troll, playerId);
        }

        private static string Apply(LoginRecovery step, Character troll, long me)
        {
            switch (step)
            {
                // This is the only step that skips Done, so _pending stays set and the next tick
                // tries again.
                case LoginRecovery.WaitForTroll:
                    // The troll stands in a zone that is not loaded - keep waiting.
                    ModLog.Every("RideRecoveryWait", 60.0, "RideRecovery: troll " + _pending + " is not loaded yet (its zone is far away) - still waiting");
                    Last = "waiting"; return Last;

                case LoginRecovery.YieldToNewRide:
                    ModLog.Info("RideRecovery: a new ride started before troll " + _pending + " was loaded - the new ride owns the mount file now (kept)");
                    return Done("new ride", step);

                case LoginRecovery.LeaveToOtherRider:
                    ModLog.Info("RideRecovery: troll " + _pending + " is ridden by another player now - only the mount file is emptied");
                    return Done("other rider", step);

                case LoginRecovery.ReleaseTroll:
                    bool cleared = RideSession.Release(troll, me);
                    TrollIdle.ResumeNow("troll freed after a relog during a ride");
                    return Done(cleared ? "released" : "release failed", step);

                default: return Done("", step);
            }
        }

        private static string Done(string what, LoginRecovery step)
        {
            // Short-circuit: the file is touched only when the rules allow it, and cleared stays
            // false otherwise.
            bool cleared = RideRules.EmptiesMountFile(step) && RideSession.ClearMountFile();
            ModLog.Verbose("RideRecovery: " + (what.Length > 0 ? what : "nothing stored") + ", mount file emptied " + cleared);
            // Every step but waiting settles the trace for good: nothing is retried until the next
            // player change.
            _pending = "";
            Last = what;
            return what;
        }

        private static string StoredTroll(long playerId)
        {
            string troll;
            return MountFile.TryRead(RideSession.ReadMountFile(), playerId, out troll) ? troll : "";
        }
    }
}

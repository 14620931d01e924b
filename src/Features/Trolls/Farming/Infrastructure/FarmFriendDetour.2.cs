using KydlCore.Common;
using SteveTheTroll.Features.Trolls.Farming.Domain;
using SteveTheTroll.Features.Trolls.Taming.Infrastructure;
using UnityEngine;

namespace SteveTheTroll.Features.Trolls.Farming.Infrastructure
{
    /// <summary>Per-troll state for stepping around a friendly troll on the way to a farm target.</summary>
    internal sealed class FarmFriendDetour
    {
        /// <summary>
        /// How long each leg may take before the troll gives up on reaching it and moves on.
        /// </summary>
        private const float DetourSeconds = 1.5f;
        private const float DetourCheckSeconds = 0.25f;
        private const float LogSeconds = 10f;
        private const float ArriveMetres = 0.8f;

        /// <summary>
        /// Only counted for the log line; it never resets.
        /// </summary>
        private int _detours;
        private Vector3 _detourTo, _secondLeg;
        private bool _onFirstLeg;
        // One detour mid-flight; the watch below runs on top of it without touching it.
        private float _detourUntil, _nextCheck, _nextLog, _nextNearLog;

        /// <summary>
        /// Step around a friendly troll standing between here and <paramref name="goal"/>, before the
        /// troll walks into it - sideways first, then past it and on. Returns true when the point to walk
        /// towards is different to begin with.
        /// </summary>
        internal bool Check(GameObject self, Vector3 goal, string targetName, out Vector3 around)
        {
            around = goal;

            // A detour already under way is carried on through first.
            if (Time.time < _detourUntil)
            {
                // Flat distance only, so a friend on a slope does not keep the leg from finishing.
                Vector3 left = _detourTo - self.transform.position; left.y = 0f;
                if (_onFirstLeg && left.magnitude <= ArriveMetres)
                {
                    // The second leg starts with a fresh time budget rather than what is left of
                    // the first.
                    _onFirstLeg = false;
                    _detourTo = _secondLeg;
                    _detourUntil = Time.time + DetourSeconds;
                }
                else if (!_onFirstLeg && left.magnitude <= ArriveMetres)
                {
                    _detourUntil = 0f;   // already past the friend - back to the real goal now
                    return false;
                }
                around = _detourTo;
                return true;
            }

            // The first leg ran out of time - go on with the second.
            if (_onFirstLeg)
            {
                _onFirstLeg = false;
                _detourTo = _secondLeg;
                _detourUntil = Time.time + DetourSeconds;
                around = _detourTo;
                return true;
            }

            // Look for a tamed troll in the way, a few times a second.
            if (Time.time < _nextCheck) return Time.time >= _nextCheck && around != goal;   // not time to look again
            // The scan runs at most every 0.25 s per troll, since it walks every character in the
            // world.
            _nextCheck = Time.time + DetourCheckSeconds;

            Vector3 p = self.transform.position;
            foreach (Character other in Character.GetAllCharacters())
            {
                if (other == null || other.gameObject == self || other.IsDead() || !other.IsTamed() || !TrollTaming.IsTroll(other)) continue;
                Vector3 o = other.transform.position;
                // All of these tests are flat in x/z; the troll's own height is kept for the
                // detour points.
                var me = new GroundPoint(p.x, p.z);
                var legGoal = new GroundPoint(goal.x, goal.z);
                var theirs = new GroundPoint(o.x, o.z);
                // In the way means 0 to 5 m ahead along the line to the goal and within 1.8 m of
                // it.
                bool blocked = TargetRules.Blocked(me, legGoal, theirs, 5f, 1.8f);
                Near(self, other, p, goal, o, blocked);
                // The first blocking friend found decides the detour; later ones are ignored until
                // the next search.
                if (blocked)
                {
                    GroundPoint side = TargetRules.SideStep(me, legGoal, theirs, 4f);
                    GroundPoint wayPast = TargetRules.Waypoint(me, legGoal, theirs, 4f);
                    // Both legs keep the troll's own height, since the blocking test ignores
                    // height.
                    _detourTo = new Vector3(side.X, p.y, side.Z);              // off sideways, straight
                    _secondLeg = new Vector3(wayPast.X, p.y, wayPast.Z);       // then past it and on
                    _onFirstLeg = true;
                    _detourUntil = Time.time + DetourSeconds;
                    _detours++;
                    if (Time.time >= _nextLog)
                    {
                        _nextLog = Time.time + LogSeconds;   // a busy farm moves trolls constantly
                        ModLog.Info("TrollFarmer: " + TrollTaming.Tag(self.transform) + " steps around " + TrollTaming.Tag(other) +
                            " standing " + new Vector2(o.x - p.x, o.z - p.z).magnitude.ToString("F1") + " m ahead on the way to " + targetName +
                            " - sideways " + 4f.ToString("0") + " m, then past it (" + _detours + " detour(s) so far)");
                    }
                    around = _detourTo;
                    return around == _detourTo;
                }
            }
            return around != goal;   // no friend in the way - the goal just this once again
        }

        // Logs a nearby troll at most once a second.
        private void Near(GameObject self, Character c, Vector3 p, Vector3 goal, Vector3 o, bool blocked)
        {
            Vector3 to = o - p; to.y = 0f;
            // Friends farther than 6 m are skipped, and the one-second limit is shared across all
            // friends.
            if (to.magnitude > 6f || Time.time < _nextNearLog) return;
            _nextNearLog = Time.time + 1f;
            Vector3 dir = goal - p; dir.y = 0f;
            float goalDist = dir.magnitude;
            // With the goal under the troll, forward stands in for the direction so the division
            // by a near-zero length is avoided.
            Vector3 d = goalDist > 0.01f ? dir / goalDist : Vector3.forward;
            float ahead = Vector3.Dot(to, d);
            // The 2D cross product; for the direction (1, 0) and a friend at (0, 2) it gives 2, on
            // the left.
            float beside = d.x * to.z - d.z * to.x;   // + left / - right of the direction to the goal
            ModLog.Info("TrollFarmer: " + TrollTaming.Tag(self.transform) + " near " + TrollTaming.Tag(c) + " - " +
                ahead.ToString("F1") + " m ahead, " + beside.ToString("F1") + " m beside the line to the goal (" + goalDist.ToString("F1") +
                " m away; in the way when 0 .. " + 5f.ToString() + " m ahead and within " + 1.8f.ToString() + " m beside): " +
                (blocked ? "IN THE WAY" : "not in the way"));
        }
    }
}

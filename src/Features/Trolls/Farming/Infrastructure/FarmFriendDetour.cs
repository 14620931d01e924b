using KydlCore.Common;
using SteveTheTroll.Configuration;
using SteveTheTroll.Features.Hubs.Infrastructure;
using SteveTheTroll.Features.Trolls.Farming.Domain;
using SteveTheTroll.Features.Trolls.Recovery.Infrastructure;
using SteveTheTroll.Features.Trolls.Taming.Infrastructure;
using SteveTheTroll.Ui;
using UnityEngine;

namespace SteveTheTroll.Features.Trolls.Farming.Infrastructure
{
    /// <summary>
    /// Steps a farmer aside when another troll stands in the way of its run:
    /// a fixed sideways leg first, then a leg past the friend, then straight
    /// on to the goal.
    /// </summary>
    internal sealed class FarmFriendDetour
    {
        #region values

        /// <summary>How often the other trolls are swept for one in the way.</summary>
        private const float DetourCheckSeconds = 0.25f;
        /// <summary>How often the 'steps around' line may repeat.</summary>
        private const float LogSeconds = 10f;
        /// <summary>Distance to a leg's end that counts as reached.</summary>
        private const float ArriveMetres = 0.8f;
        /// <summary>How far ahead on the line to the goal a friend is in the way.</summary>
        private const float BlockedAhead = 5f;
        /// <summary>How far beside the line to the goal a friend is in the way.</summary>
        private const float BlockedBeside = 3.2f;
        /// <summary>Length of the sideways leg.</summary>
        private const float SideStepMetres = 4f;
        /// <summary>Reach of the leg past the friend.</summary>
        private const float WaypointMetres = 4f;

        private float _detourUntil;
        private float _nextCheck;
        private float _nextLog;
        /// <summary>What the detour logs carry - the count never resets.</summary>
        private int _detours;
        /// <summary>Process-wide count of detours started.</summary>
        internal static int Triggers;
        /// <summary>Process-wide count of sideways legs walked - what the leg logs carry.</summary>
        internal static int SidewaysDone;
        /// <summary>Process-wide count of friends walked past.</summary>
        internal static int Passed;
        // The first leg backs off to the side; once it is reached or its time
        // runs out, the second leg runs past the friend - Check keeps
        // returning true until that leg is done.
        private Vector3 _detourTo;
        private Vector3 _secondLeg;
        private bool _onFirstLeg;
        private float _nextNearLog;

        /// <summary>
        /// Stays true past the first leg's deadline until the next Check moves the troll onto the
        /// second leg.
        /// </summary>
        internal bool Active => _onFirstLeg || Time.time < _detourUntil;

        #endregion

        #region driver-facing

        /// <summary>
        /// Returns true while the troll should head for 'around' instead of the
        /// goal - a tamed troll is standing on the line to it - and false once
        /// the way to the goal is clear again. The sweep over the other trolls
        /// is throttled to every <see cref="DetourCheckSeconds"/> s. Setting
        /// pace and intent is the caller's job - this only decides where the
        /// troll is going.
        /// </summary>
        internal bool Check(GameObject self, Vector3 goal, string targetName, out Vector3 around)
        {
            // Defaults to the goal, so every false return leaves the troll heading straight for
            // it.
            around = goal;
            // Once a detour has started it keeps its direction: re-measuring
            // the friend every tick lets the angle flip left/right around it.
            if (Time.time < _detourUntil)
            {
                Vector3 left = _detourTo - self.transform.position;
                left.y = 0f;
                // The arrival test is flat because y is zeroed, so a slope under the leg's end
                // cannot keep the leg open.
                if (_onFirstLeg && left.magnitude <= ArriveMetres)
                {
                    _onFirstLeg = false;
                    SidewaysDone++;
                    ModLog.Info(
                        "TrollFarmer: " + TrollTaming.Tag(self.transform) + " detour: sideways leg done at "
                        + self.transform.position.ToString("F1") + ", now past the friend ("
                        + SidewaysDone + " sideways leg(s) done)");
                    _detourTo = _secondLeg;
                    // The second leg's time is measured from where the troll stands now, not from
                    // where the detour began.
                    _detourUntil = Time.time + LegTime(self.transform.position, _detourTo);
                }
                else if (!_onFirstLeg && left.magnitude <= ArriveMetres)
                {
                    // Zeroing the deadline with _onFirstLeg already false turns Active off, and
                    // the next call sweeps again.
                    _detourUntil = 0f;
                    Passed++;
                    ModLog.Info(
                        "TrollFarmer: " + TrollTaming.Tag(self.transform) + " detour: past the friend at "
                        + self.transform.position.ToString("F1") + ", straight on to " + goal.ToString("F1") + " (" + Passed + " passed)");
                    return false;
                }
                around = _detourTo;
                return true;
            }
            // The first leg's time ran out before it was reached, so the troll goes straight on to
            // the second leg. SidewaysDone is not counted.
            if (_onFirstLeg)
            {
                _onFirstLeg = false;
                _detourTo = _secondLeg;
                _detourUntil = Time.time + LegTime(self.transform.position, _detourTo);
                around = _detourTo;
                return true;
            }
            // The sweep is throttled only between detours. A running detour is followed on every
            // call.
            if (Time.time < _nextCheck) return false;
            _nextCheck = Time.time + DetourCheckSeconds;
            Vector3 me = self.transform.position;
            for (int i = 0; i < Character.GetAllCharacters().Count; i++)
            {
                Character c = Character.GetAllCharacters()[i];
                // Only living tamed trolls other than this one can start a detour. Wild trolls and
                // other creatures never do.
                if (c == null || c.gameObject == self || c.IsDead() || !c.IsTamed() || !TrollTaming.IsTroll(c)) continue;
                Vector3 p = c.transform.position;
                // Ground points carry x and z only, so height plays no part in the in-the-way
                // test.
                GroundPoint meGround = new GroundPoint(me.x, me.z), goalGround = new GroundPoint(goal.x, goal.z),
                    friendGround = new GroundPoint(p.x, p.z);
                bool blocked = TargetRules.Blocked(meGround, goalGround, friendGround,
                    BlockedAhead, BlockedBeside);
                // Every candidate troll is logged, whether or not it blocks.
                Near(self, c, me, goal, p, blocked);
                if (!blocked) continue;
                // Walk a fixed sideways leg first, then the leg past the friend.
                GroundPoint stepTo = TargetRules.SideStep(meGround, goalGround, friendGround, SideStepMetres);
                GroundPoint waypoint = TargetRules.Waypoint(meGround, goalGround, friendGround, WaypointMetres);
                // Both legs keep the troll's current height.
                _detourTo = new Vector3(stepTo.X, me.y, stepTo.Z);
                _secondLeg = new Vector3(waypoint.X, me.y, waypoint.Z);
                // The first blocking troll found wins, because the return below ends the sweep.
                _onFirstLeg = true;
                _detourUntil = Time.time + LegTime(me, _detourTo);
                _detours++;
                Triggers++;
                ModLog.Info(
                    "TrollFarmer: " + TrollTaming.Tag(self.transform) + " detour started (trigger " + Triggers + "): me " + me.ToString("F1") + ", goal " + goal.ToString("F1") + ", friend " + p.ToString("F1") + ", first leg to " + _detourTo.ToString("F1") + ", second leg to " + _secondLeg.ToString("F1"));
                // The start line is logged for every detour. The 'steps around' line is logged at
                // most once per LogSeconds.
                if (Time.time >= _nextLog)
                {
                    _nextLog = Time.time + LogSeconds;
                    ModLog.Info(
                        "TrollFarmer: " + TrollTaming.Tag(self.transform) + " steps around " + TrollTaming.Tag(c)
                        + " standing " + new Vector2(p.x - me.x, p.z - me.z).magnitude.ToString("F1")
                        + " m ahead on the way to " + targetName + " - sideways " + SideStepMetres.ToString("0")
                        + " m, then past it (" + _detours + " detour(s) so far)");
                }
                around = _detourTo;
                return around == _detourTo;
            }
            return around != goal;
        }

        #endregion

        #region internals

        // Time allowed for a leg of the given flat length.
        private static float LegTime(Vector3 from, Vector3 to)
        {
            Vector3 d = to - from;
            d.y = 0f;
            return TargetRules.LegSeconds(d.magnitude);
        }

        // One throttled line for a nearby troll: how far ahead of and beside
        // the line to the goal it stands, and whether that is in the way.
        private void Near(GameObject self, Character c, Vector3 p, Vector3 goal, Vector3 o, bool blocked)
        {
            Vector3 ahead = o - p; ahead.y = 0f;
            // Only trolls within 6 m on the flat are logged, and at most one line per second per
            // detour.
            if (ahead.magnitude > 6f) return;
            if (Time.time < _nextNearLog) return;
            _nextNearLog = Time.time + 1f;
            Vector3 to = goal - p; to.y = 0f;
            float gd = to.magnitude;
            // A goal under 0.01 m away has no direction, so forward is used instead of dividing by
            // almost zero.
            Vector3 g = gd > 0.01f ? to / gd : Vector3.forward;
            float fwd = Vector3.Dot(ahead, g);
            // This is a signed flat cross product, and its sign gives the side. With g = (0,0,1)
            // and the friend 1 m along +x, side = 0*0 - 1*1 = -1.
            float side = g.x * ahead.z - g.z * ahead.x;
            ModLog.Info(
                "TrollFarmer: " + TrollTaming.Tag(self.transform) + " near " + TrollTaming.Tag(c)
                + " - " + fwd.ToString("F1") + " m ahead, " + side.ToString("F1") + " m beside the line to the goal ("
                + gd.ToString("F1") + " m away; in the way when 0 .. " + BlockedAhead + " m ahead and within "
                + BlockedBeside + " m beside): " + (blocked ? "IN THE WAY" : "not in the way")
                + " [me " + p.ToString("F1") + ", goal " + goal.ToString("F1") + ", friend " + o.ToString("F1") + "]");
        }

        #endregion
    }
}

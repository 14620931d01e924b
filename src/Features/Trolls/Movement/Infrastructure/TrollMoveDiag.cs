using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SteveTheTroll.Features.Trolls.Movement.Infrastructure;

/// <summary>
/// The standing question when a troll "thinks without moving": this reads what its body is doing
/// from the body and the ground, in one line.
/// </summary>
internal static class TrollMoveDiag
{
    // Reflected once: the game's own memory of its last path search - its answer, when it was
    // asked, and the target it was asked about - so the line below can say whether the game's
    // path search is treating the goal as reachable or not.
    private static readonly FieldInfo FindResult = AccessTools.Field(typeof(BaseAI), "m_lastFindPathResult");
    /// <summary>
    /// AccessTools.Field gives null for a field this build lacks; the search memory is read only
    /// when all three resolved.
    /// </summary>
    private static readonly FieldInfo FindTime = AccessTools.Field(typeof(BaseAI), "m_lastFindPathTime");
    private static readonly FieldInfo FindTarget = AccessTools.Field(typeof(BaseAI), "m_lastFindPathTarget");

    /// <summary>The ground and the lifeless layers - what a body can stand on.</summary>
    private static readonly string[] GroundLayers = { "terrain", "Default", "static_solid", "Default_small" };

    /// <summary>One diagnostic line on why a body does or does not move toward a goal.</summary>
    internal static string Describe(Character body, Vector3 goal)
    {
        if (body == null) return "movement unknown (no character)";
        var owner = "no network view";
        var view = body.GetComponent<ZNetView>();
        if (view != null && view.IsValid())
            owner = view.IsOwner() ? "owner here" : "OWNED BY ANOTHER PEER";
        // The game's own opinion.
        var path = "navmesh path unknown";
        var gameAi = body.GetComponent<BaseAI>();
        if (gameAi != null && Pathfinding.instance != null)
        {
            // Asked with the body's own agent type, so the answer matches the navmesh this troll
            // walks.
            var have = Pathfinding.instance.HavePath(body.transform.position, goal, gameAi.m_pathAgentType);
            path = "navmesh path to the goal " + (have ? "exists" : "NONE")
                 + " (agent " + gameAi.m_pathAgentType + ")";
            // The ground point under a goal.
            var zones = ZoneSystem.instance;
            // The ground height is read only in a loaded zone; otherwise this part of the line is
            // left out.
            if (zones != null && zones.IsZoneLoaded(ZoneSystem.GetZone(goal)))
            {
                // Example: goal y 32.0 over ground at 30.0 reads "2.0 m above the ground".
                var onGround = new Vector3(goal.x, zones.GetGroundHeight(goal), goal.z);
                path += ", goal " + (goal.y - onGround.y).ToString("F1") + " m above the ground, path to the ground under it "
                      + (Pathfinding.instance.HavePath(body.transform.position, onGround, gameAi.m_pathAgentType) ? "exists" : "NONE");
            }
        }

        // The ground the body stands on or wades: its steepness.
        var ground = "ground not found";
        // Starts 2 m above the feet and runs 5 m, so it finds ground down to 3 m below them. A
        // flat floor's normal points straight up and reads 0 deg.
        if (Physics.Raycast(body.transform.position + Vector3.up * 2f, Vector3.down, out var hit, 5f,
                LayerMask.GetMask(GroundLayers)))
            ground = "ground slope " + Vector3.Angle(hit.normal, Vector3.up).ToString("F0") + " deg (" + hit.collider.name + ")";

        // The game's own memory of its last thought: an old "no path" answer for a far-away target
        // says the body is parked on a decision it made when the goal was different.
        var search = "path search memory unknown";
        // Example: a search made at 10.0 s, read at 14.5 s, reads "4.5 s ago".
        if (gameAi != null && FindResult != null && FindTime != null && FindTarget != null)
            search = "game path search: last answer " + ((bool)FindResult.GetValue(gameAi)) + " "
                   + (Time.time - (float)FindTime.GetValue(gameAi)).ToString("F1") + " s ago, for a target "
                   + Vector3.Distance((Vector3)FindTarget.GetValue(gameAi), goal).ToString("F1") + " m from this goal";
        path += ", " + search;

        // The rigidbody - the AI drives it, so its state explains a body that will not be steered.
        var physics = "no rigidbody";
        var rb = body.GetComponent<Rigidbody>();
        if (rb != null)
            physics = "rigidbody velocity " + rb.linearVelocity.ToString("F1")
                    + (rb.isKinematic ? ", KINEMATIC" : "") + (rb.IsSleeping() ? ", asleep" : "");

        var ai = gameAi == null ? "no AI" : "AI sleeping " + gameAi.IsSleeping() + ", alerted " + gameAi.IsAlerted();
        // Everything goes on one line so one log entry carries the whole picture.
        return owner
             + ", " + path + ", " + ground
             + ", on ground " + body.IsOnGround()
             + ", move dir " + body.GetMoveDir().ToString("F1")
             + ", running " + body.IsRunning()
             + ", " + physics + ", " + ai
             + ", dead " + body.IsDead() + ", encumbered " + body.IsEncumbered()
             + ", time scale " + Time.timeScale.ToString("F2");
    }
}

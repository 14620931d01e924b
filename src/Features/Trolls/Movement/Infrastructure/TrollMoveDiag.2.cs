/*
 * Builds a one-line diagnostic of a troll's movement state. It reports who owns the troll's
 * network view, whether a navmesh path to the goal exists for its agent type, and the ground slope
 * beneath it. It also reports whether the troll is on the ground, its move direction and whether
 * it is running.
 */
using SteveTheTroll.Features.Trolls.Movement.Domain;
using UnityEngine;

namespace SteveTheTroll.Features.Trolls.Movement.Infrastructure
{
    internal static class TrollMoveDiag
    {
        private static readonly string[] GroundLayers = {
            "terrain", "Default", "static_solid", "Default_small"
        };

        internal static string Describe(Character body, Vector3 goal)
        {
            if (body == null) return "movement unknown (no character)";

            string who = "no network view";
            ZNetView view = body.GetComponent<ZNetView>();
            // Without a valid view the text stays "no network view", and ownership is asked only
            // of a valid view.
            if (view != null && view.IsValid())
                who = view.IsOwner() ? "owner here" : "OWNED BY ANOTHER PEER";

            string path = "navmesh path unknown";
            BaseAI ai = body.GetComponent<BaseAI>();
            if (ai != null && Pathfinding.instance != null)
            {
                bool have = Pathfinding.instance.HavePath(
                    body.transform.position, goal, ai.m_pathAgentType);
                path = "navmesh path to the goal " + (have ? "exists" : "NONE")
                       + " (agent " + ai.m_pathAgentType + ")";
            }

            string ground = "ground not found";
            RaycastHit hit;
            // The ray starts 2 m above the feet and runs 5 m down, so it finds ground up to 3 m
            // below them. The slope is the angle between the hit normal and straight up, which is
            // 0 deg on flat ground.
            if (Physics.Raycast(body.transform.position + Vector3.up * 2f,
                    Vector3.down, out hit, 5f,
                    LayerMask.GetMask(GroundLayers)))
            {
                ground = "ground slope " +
                         Vector3.Angle(hit.normal, Vector3.up).ToString("F0") +
                         " deg (" + hit.collider.name + ")";
            }

            return who + ", " + path + ", " + ground
                + ", on ground " + body.IsOnGround()
                + ", move dir " + body.GetMoveDir().ToString("F1")
                + ", running " + body.IsRunning();
        }
    }
}

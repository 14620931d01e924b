using System.Collections.Generic;
using KydlCore.Common;
using SteveTheTroll.Features.Trolls.Movement.Domain;
using UnityEngine;

namespace SteveTheTroll.Features.Trolls.Movement.Infrastructure;

/// <summary>
/// The ways a stuck troll finds forward: the ray that names what is in front, the bad-spot memory
/// that keeps a retry from repeating them, the small-obstacle test that names what the troll can
/// break through, and the feelers that pick a new course when the game has no answer.
///
/// No saved state: every probe is re-read from the world when it is needed, and the bad-spot memory
/// lives in process memory and is forgotten at restart.
/// </summary>
internal static class TrollPath
{
    /// <summary>The body's chest height - the rays start here, where a step meets the wall in front.</summary>
    private const float ChestHeight = 1.5f;
    /// <summary>The ray width - a body wider than its direction ray snags on corners.</summary>
    private const float CastRadius = 0.8f;
    /// <summary>The look-ahead for what is in front.</summary>
    private const float ProbeMetres = 4f;

    private static int _mask;

    private static int Mask
    {
        get
        {
            // Zero means not built yet; the mask is built once and cached.
            if (_mask == 0)
            {
                // The layers of terrain, piece objects, creatures and vehicles.
                _mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid",
                    "terrain", "character", "character_net", "vehicle");
            }
            return _mask;
        }
    }

    /// <summary>Add a failed spot (the oldest goes at the memory's cap); returns how many are remembered now.</summary>
    internal static int RecordBadSpot(Vector3 at, string who)
    {
        Prune();
        // Expired spots are pruned first, so the 64-entry cap evicts the oldest live spot only
        // when all 64 are still live.
        if (BadSpots.Count >= PathRules.MaxBadSpots) BadSpots.RemoveAt(0);
        BadSpots.Add(new KeyValuePair<Vector3, float>(at, Time.time));
        // The 120 here is text only; how long a spot is kept is decided by PathRules.StillBad.
        ModLog.Info("TrollPath: bad spot at " + at.ToString("F0") + " (" + who + ") - " + BadSpots.Count
            + " remembered for " + 120f.ToString("0") + " s");
        return BadSpots.Count;
    }

    /// <summary>Whether a sideways step passes within the "same place" radius of any remembered failure.</summary>
    internal static bool PassesBadSpot(Vector3 from, Vector3 to)
    {
        Prune();
        foreach (var bad in BadSpots)
        {
            var at = bad.Key;
            // A spot at the start itself is not passed on the way out.
            if (Flat(at - from) < PathRules.BadSpotRadius) continue;
            if (DistanceToSegment(at, from, to) < PathRules.BadSpotRadius) return true;
        }
        return false;
    }

    /// <summary>Remembered failed spots right now (diagnostics).</summary>
    internal static int BadSpotCount
    {
        get
        {
            Prune();
            return BadSpots.Count;
        }
    }

    internal static void ForgetBadSpots() => BadSpots.Clear();

    /// <summary>
    /// What is in front: the first collider the body's ray to the goal hits within the search range,
    /// named by what its hierarchy says. Returned only when it is small and natural enough to break
    /// through; "nothing within ..." means nothing in front.
    /// </summary>
    internal static GameObject? SmallBlocker(Character troll, Vector3 goal, GameObject? ignore, out string what)
    {
        what = "nothing within " + ProbeMetres.ToString("0") + " m";
        var dir = goal - troll.transform.position;
        dir.y = 0f;
        // Under 0.1 m of flat distance there is no direction to probe.
        if (dir.sqrMagnitude < 0.01f) return null;

        var cast = Cast(troll, ignore, troll.transform.position + Vector3.up * ChestHeight, dir.normalized, ProbeMetres, out var hit);
        if (!cast) return null;

        var col = hit.collider;
        // The owner: a tree, a log, a destructible, a piece, else the root.
        var creature = col.GetComponentInParent<Character>();
        var piece = col.GetComponentInParent<Piece>();
        var tree = col.GetComponentInParent<TreeBase>();
        var log = col.GetComponentInParent<TreeLog>();
        var destructible = col.GetComponentInParent<Destructible>();
        var isMine = col.GetComponentInParent<MineRock>() != null || col.GetComponentInParent<MineRock5>() != null;
        // The first match wins, so a collider under both a tree and a piece is named by the tree.
        var owner = tree != null ? tree.gameObject
                  : log != null ? log.gameObject
                  : destructible != null ? destructible.gameObject
                  : piece != null ? piece.gameObject
                  : col.transform.root.gameObject;
        var prefab = Utils.GetPrefabName(owner);
        var pushThrough = PathRules.PushThrough(prefab, col.GetComponentInParent<IDestructible>() != null, piece != null,
            creature != null, isMine, log != null);
        what = prefab + " at " + hit.distance.ToString("F1") + " m ("
             + (pushThrough ? "small and natural - breaks it" : creature != null ? "a creature" : piece != null ? "a piece" : isMine ? "a rock" : "not small") + ")";
        // Anything not pushed through returns null, but "what" still names it for the log.
        return pushThrough ? owner : null;
    }

    /// <summary>
    /// Feelers, when the game knows no path: shoot rays from the body's chest around the heading to
    /// the goal, keep the heading with the best score (clear air, no remembered failure on it), step
    /// one metre short of its wall. False when no heading is free - the body is boxed in.
    /// </summary>
    internal static bool Feelers(Character troll, Vector3 goal, GameObject? ignore, float stepMetres, out Vector3 point, out string log)
    {
        var at = troll.transform.position;
        var toGoal = goal - at;
        toGoal.y = 0f;
        point = at;
        if (toGoal.sqrMagnitude < 0.01f)
        {
            log = "already at the goal";
            return false;
        }

        toGoal.Normalize();
        var chest = at + Vector3.up * ChestHeight;

        // Runs even with everything blocked, so the line always says why one heading was taken.
        var best = float.MinValue;
        var found = false;
        var bestAngle = 0f;
        var bestDistance = 0f;
        var scores = new System.Text.StringBuilder();
        foreach (var angle in PathRules.FeelerAngles)
        {
            var dir = Quaternion.Euler(0f, angle, 0f) * toGoal;
            var hit = Cast(troll, ignore, chest, dir, PathRules.FeelerLength, out var wall);
            // A ray that hits nothing counts as the full 10 m free.
            var free = hit ? wall.distance : PathRules.FeelerLength;
            // The bad-spot test covers the step actually taken, not the whole free length.
            var step = at + dir * Mathf.Min(free, stepMetres);
            var bad = PassesBadSpot(at, step);
            var score = PathRules.FeelerScore(free, angle, bad);
            scores.Append(angle.ToString("+0;-0;0")).Append(':').Append(free.ToString("F0")).Append(bad ? "b" : "").Append(' ');
            // Strictly greater, so on a tie the earlier angle in PathRules.FeelerAngles wins.
            if (score <= best) continue;
            found = true;
            best = score;
            bestAngle = angle;
            bestDistance = free;
        }
        if (!found)
        {
            log = "feelers (deg:free m, b = bad spot) " + scores + "- no heading free for " + 3f.ToString("0") + " m";
            return false;
        }
        var take = Quaternion.Euler(0f, bestAngle, 0f) * toGoal;
        // One metre short of the wall. Example: 4.5 m free with a 6 m step gives 3.5 m; 10 m free
        // gives the full 6 m.
        point = at + take * Mathf.Min(bestDistance - 1f, stepMetres);
        // Put the point on the ground.
        point.y = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(point) : point.y;
        log = "feelers (deg:free m, b = bad spot) " + scores + "- takes " + bestAngle.ToString("+0;-0;0")
            + " deg (" + bestDistance.ToString("F1") + " m free)";
        return true;
    }

    /// <summary>The nearest collider along a ray, ignoring the troll's own colliders and the small one it holds.</summary>
    private static bool Cast(Character troll, GameObject? ignore, Vector3 from, Vector3 dir, float length, out RaycastHit best)
    {
        best = default;
        var bestDistance = float.MaxValue;
        // SphereCastAll returns hits in no set order, so the loop keeps the nearest itself.
        foreach (var hit in Physics.SphereCastAll(from, CastRadius, dir, length, Mask, QueryTriggerInteraction.Ignore))
        {
            if (hit.collider == null || hit.collider.transform.IsChildOf(troll.transform)) continue;
            if (ignore != null && hit.collider.transform.IsChildOf(ignore.transform)) continue;
            // A sphere that starts inside a collider reports it at zero distance with a zero point:
            // that is no obstacle ahead.
            if (hit.distance <= 0f && hit.point == Vector3.zero) continue;
            // The walkable ground under the body is not an obstacle.
            if (hit.collider.gameObject.layer == LayerMask.NameToLayer("terrain") && hit.normal.y > 0.6f) continue;
            if (hit.distance >= bestDistance) continue;
            bestDistance = hit.distance;
            best = hit;
        }
        return bestDistance < float.MaxValue;
    }

    /// <summary>
    /// Each spot is judged by PathRules.StillBad from the time it failed.
    /// </summary>
    private static void Prune() => BadSpots.RemoveAll(b => !PathRules.StillBad(b.Value, Time.time));

    private static float Flat(Vector3 v) { v.y = 0f; return v.magnitude; }

    /// <summary>Flat distance from a point to a segment.</summary>
    private static float DistanceToSegment(Vector3 p, Vector3 a, Vector3 b)
    {
        // Vector3 is a struct, so flattening these copies leaves the caller's vectors untouched.
        p.y = a.y = b.y = 0f;
        var ab = b - a;
        // A zero-length segment measures to its start. Example: a (0,0), b (10,0), p (5,3) gives t
        // 0.5 and a distance of 3.
        var t = ab.sqrMagnitude < 0.0001f ? 0f : Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude);
        return Vector3.Distance(p, a + ab * t);
    }

    /// <summary>Remembered failed spots and when they failed.</summary>
    private static readonly List<KeyValuePair<Vector3, float>> BadSpots = new();
}

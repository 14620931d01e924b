using System;
using System.Collections.Generic;
using System.Text;
using KydlCore.Common;
using SteveTheTroll.Features.Trolls.Movement.Domain;
using UnityEngine;

namespace SteveTheTroll.Features.Trolls.Movement.Infrastructure
{
    /// <summary>
    /// Remembers where a troll got stuck (rules in PathRules) and scouts for a way round a
    /// small bush / log / twig in its way. One instance of state, shared by all trolls.
    /// </summary>
    internal static class TrollPath
    {
        private const float ChestHeight = 1.5f;
        private const float CastRadius = 0.8f;
        private const float ProbeMetres = 4f;

        /// <summary>
        /// Each entry holds a spot and the Time.time it was recorded; the list stays in recording
        /// order, so index 0 is always the oldest.
        /// </summary>
        private static readonly List<KeyValuePair<Vector3, float>> BadSpots =
            new List<KeyValuePair<Vector3, float>>();

        private static int _mask;
        private static int Mask
        {
            get
            {
                // Cached after first use; zero is the "not yet built" marker.
                if (_mask == 0)
                    _mask = LayerMask.GetMask(
                        "Default", "static_solid", "Default_small",
                        "piece", "piece_nonsolid", "terrain",
                        "character", "character_net", "vehicle");
                return _mask;
            }
        }

        // --- the terrain memory ---

        /// <summary>A spot where the last goal could not be reached: remembered for a while;
        /// headings that pass near it score lower.</summary>
        internal static int RecordBadSpot(Vector3 at, string who)
        {
            // Expired spots are dropped first so they do not take room from the cap.
            Prune();
            // At the cap the oldest spot is evicted to make room for the new one.
            if (BadSpots.Count >= PathRules.MaxBadSpots) BadSpots.RemoveAt(0);
            BadSpots.Add(new KeyValuePair<Vector3, float>(at, Time.time));

            KydlCore.Common.ModLog.Info("TrollPath: bad spot at " + at.ToString("F0") + " (" + who
                + ") - " + BadSpots.Count + " remembered for " + PathRules.BadSpotSeconds.ToString("0")
                + " s");
            return BadSpots.Count;
        }

        internal static bool PassesBadSpot(Vector3 from, Vector3 to)
        {
            Prune();
            foreach (KeyValuePair<Vector3, float> bad in BadSpots)
            {
                Vector3 spot = bad.Key;
                // Spots within BadSpotRadius of the start are skipped, or every heading from there
                // would be penalised.
                if (Flat(spot - from) < PathRules.BadSpotRadius)
                    continue; // close to the troll - it was probably just here

                if (DistanceToSegment(spot, from, to) < PathRules.BadSpotRadius)
                    return true;
            }
            return false;
        }

        internal static int BadSpotCount { get { Prune(); return BadSpots.Count; } }

        internal static void ForgetBadSpots() { BadSpots.Clear(); }

        // --- the blocker check ---

        /// <summary>
        /// The non-piece thing close ahead, if it is a natural obstacle small
        /// enough to push through; otherwise null. `what` is a log string either way.
        /// </summary>
        internal static GameObject SmallBlocker(Character troll, Vector3 goal, GameObject ignore,
            out string what)
        {
            // Set before any early return, so callers always get a log string.
            what = "nothing within " + ProbeMetres.ToString("0") + " m";

            Vector3 ahead = goal - troll.transform.position;
            ahead.y = 0f;
            // The goal is within 0.1 m horizontally, so there is no direction to probe.
            if (ahead.sqrMagnitude < 0.01f) return null;

            RaycastHit hit;
            if (!Cast(troll, ignore, troll.transform.position + Vector3.up * ChestHeight,
                    ahead.normalized, ProbeMetres, out hit))
                return null;

            Collider col = hit.collider;
            Character character = col.GetComponentInParent<Character>();
            Piece piece = col.GetComponentInParent<Piece>();
            TreeBase tree = col.GetComponentInParent<TreeBase>();
            TreeLog log = col.GetComponentInParent<TreeLog>();
            Destructible destructible = col.GetComponentInParent<Destructible>();
            bool rock = col.GetComponentInParent<MineRock>() != null
                || col.GetComponentInParent<MineRock5>() != null;

            // Picks the most specific owner as the thing to break: tree, then log, then
            // destructible, then piece, else the collider's root.
            GameObject root = tree != null ? tree.gameObject
                : log != null ? log.gameObject
                : destructible != null ? destructible.gameObject
                : piece != null ? piece.gameObject
                : col.transform.root.gameObject;

            string prefab = Utils.GetPrefabName(root);
            bool small = PathRules.PushThrough(prefab,
                col.GetComponentInParent<IDestructible>() != null,
                piece != null, character != null, rock, log != null);

            what = prefab + " at " + hit.distance.ToString("F1") + " m (" +
                   (small
                       ? "small and natural - breaks it"
                       : character != null ? "a creature"
                       : piece != null ? "a piece"
                       : rock ? "a rock" : "not small") + ")";

            // Returns the object itself, not the hit collider, so the caller targets the whole
            // bush or log.
            return small ? root : null;
        }

        // --- the whiskers ---

        /// <summary>
        /// Sweep angles for a heading the troll can walk on: one cast of
        /// PathRules.FeelerLength from chest height per angle; score = free metres scaled by how
        /// close the heading is to the goal's; penalised if the heading passes a bad spot.
        /// `point` is the feeler-end line target; `log` explains the pick.
        /// </summary>
        internal static bool Feelers(Character troll, Vector3 goal, GameObject ignore,
            float stepMetres, out Vector3 point, out string log)
        {
            Vector3 at = troll.transform.position;
            Vector3 ahead = goal - at;
            ahead.y = 0f;
            point = at;
            if (ahead.sqrMagnitude < 0.01f)
            {
                log = "already at the goal";
                return false;
            }
            ahead.Normalize();

            Vector3 eye = at + Vector3.up * ChestHeight;

            // Any score beats MinValue except MinValue itself, which FeelerScore returns for runs
            // under MinUsefulRun, so found stays false only when every heading is too short.
            float best = float.MinValue;
            bool found = false;
            float bestAngle = 0f;
            float bestFree = 0f;

            StringBuilder dump = new StringBuilder();

            foreach (float angle in PathRules.FeelerAngles)
            {
                Vector3 heading = Quaternion.Euler(0f, angle, 0f) * ahead;
                RaycastHit hit;
                float free = Cast(troll, ignore, eye, heading, PathRules.FeelerLength, out hit)
                    ? hit.distance
                    : PathRules.FeelerLength;

                // The bad-spot test covers only the part the troll will actually walk this step,
                // not the whole feeler.
                Vector3 endpoint = at + heading * Mathf.Min(free, stepMetres);
                bool bad = PassesBadSpot(at, endpoint);
                float score = PathRules.FeelerScore(free, angle, bad);

                dump.Append(angle.ToString("+0;-0;0")).Append(':')
                    .Append(free.ToString("F0")).Append(bad ? "b" : "")
                    .Append(' ');

                // Strictly greater, so on a tie the earlier angle in FeelerAngles wins, which
                // favours straight ahead and then the smaller turns.
                if (score > best)
                {
                    found = true;
                    best = score;
                    bestAngle = angle;
                    bestFree = free;
                }
            }

            if (!found)
            {
                log = "feelers (deg:free m, b = bad spot) " + dump + "- no heading free for " +
                      PathRules.MinUsefulRun.ToString("0") + " m";
                return false;
            }

            // Line target on the chosen heading, a metre short of where the feeler stopped.
            Vector3 dir = Quaternion.Euler(0f, bestAngle, 0f) * ahead;
            // bestFree is at least MinUsefulRun (3 m) here, so the target stays at least 2 m out.
            // With 10 m free and a 6 m step, the target is 6 m out.
            point = at + dir * Mathf.Min(bestFree - 1f, stepMetres);
            // Snapped to the ground height so the target is not left at the troll's own height on
            // a slope.
            point.y = ZoneSystem.instance != null
                ? ZoneSystem.instance.GetGroundHeight(point)
                : point.y;

            log = "feelers (deg:free m, b = bad spot) " + dump + "- takes " +
                  bestAngle.ToString("+0;-0;0") + " deg (" + bestFree.ToString("F1") + " m free)";
            return true;
        }

        // --- helpers ---

        private static bool Cast(Character troll, GameObject ignore, Vector3 from, Vector3 dir,
            float length, out RaycastHit best)
        {
            // Keeps only the nearest hit that counts; returns false when nothing is left after the
            // filters.
            best = new RaycastHit();
            float nearest = float.MaxValue;

            // A sphere, not a ray - a bush's foliage overhangs its trunk, and a thin ray
            // threading through the gap misses both.
            RaycastHit[] hits = Physics.SphereCastAll(
                from, CastRadius, dir, length, Mask, QueryTriggerInteraction.Ignore);

            foreach (RaycastHit h in hits)
            {
                if (h.collider == null) continue;
                // Skips the troll's own colliders and the object being deliberately worked on.
                if (h.collider.transform.IsChildOf(troll.transform)) continue;
                if (ignore != null && h.collider.transform.IsChildOf(ignore.transform)) continue;
                // Skips hits that report zero distance and a zero point; Unity gives these when
                // the sphere already overlaps a collider at the start of the cast.
                if (h.distance <= 0f && h.point == Vector3.zero) continue;
                // Terrain with a normal above 0.6 (slope under about 53 degrees) is walkable
                // ground, not a wall.
                if (h.collider.gameObject.layer == LayerMask.NameToLayer("terrain")
                    && h.normal.y > 0.6f)
                    continue;

                if (h.distance < nearest)
                {
                    nearest = h.distance;
                    best = h;
                }
            }

            return nearest < float.MaxValue;
        }

        private static void Prune()
        {
            BadSpots.RemoveAll(b => !PathRules.StillBad(b.Value, Time.time));
        }

        private static float Flat(Vector3 v) { v.y = 0f; return v.magnitude; }

        private static float DistanceToSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            // Works on the flat plane only; the parameters are copies, so the caller's vectors are
            // not touched.
            p.y = a.y = b.y = 0f;
            Vector3 ab = b - a;
            // A segment shorter than 0.01 m is treated as the point a.
            float t = ab.sqrMagnitude < 0.0001f
                ? 0f
                : Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude);
            return Vector3.Distance(p, a + ab * t);
        }
    }
}

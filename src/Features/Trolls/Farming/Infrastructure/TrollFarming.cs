/*
 * Finds objects a troll can break for a wanted item, and steers the troll's AI each frame. The
 * near search runs in two stages: Gather walks the scene's loaded network instances, attaches or
 * reuses a FarmSourceCache per object through Source, and keeps those inside the range as
 * Candidate records; FindIn then filters them by tier, yield, source name and age and picks the
 * lowest TamingRules.SourceScore. The far search, FindFar, calls ZDOMan.FindObjects by reflection
 * zone by zone and checks only object records in a ring beyond the near range, with per-prefab
 * caches FarKnown and FarYields. Steer.Prefix is written as a Harmony prefix on a MonsterAI
 * method: slam, rage, chase, hold, return and finally the farmer each get a chance to take the
 * frame. All caches, scan texts and timing counters are static and shared by every troll.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using SteveTheTroll.Configuration;
using SteveTheTroll.Features.Trolls.Home.Infrastructure;
using SteveTheTroll.Features.Trolls.Infrastructure;
using SteveTheTroll.Features.Trolls.Movement.Infrastructure;
using SteveTheTroll.Features.Trolls.Taming.Infrastructure;
using KydlCore.Common;
using SteveTheTroll.Features.Trolls.Combat.Domain;
using SteveTheTroll.Features.Trolls.Combat.Infrastructure;
using SteveTheTroll.Features.Trolls.Taming.Domain;
using SteveTheTroll.Ui;
using UnityEngine;

namespace SteveTheTroll.Features.Trolls.Farming.Infrastructure
{
    /// <summary>
    /// The troll fetches things by itself: it finds the closest tree (or log, or ore, or boulder) of a
    /// tier it can break that yields the wanted item. Nearby it searches the loaded objects around it;
    /// farther out it searches the world's object records sector by sector.
    /// </summary>
    internal static class TrollFarming
    {
        // Ore and boulders are not trees: the useful bit is near the ground with a bit of it sticking
        // out, not the highest point of something twenty metres across.
        const float MinOtherHeight = 1.2f;

        /// <summary>
        /// FindIn resets this to false after every search.
        /// </summary>
        internal static bool LastScanFull;

        // Gather timing, summed up in the log every five seconds.
        private static long _gatherTicks;
        private static long _gatherWorst;
        private static int _gatherCalls;
        private static int _gatherScene;
        private static int _gatherCands;
        private static int _gatherNear;
        /// <summary>
        /// Time.time after which the next summary may be written; it starts at 0, so the first
        /// Gather with debug on logs at once.
        /// </summary>
        private static float _nextGatherLog;

        /// <summary>
        /// Limits the far-search failure warning to one per session, while LastFar still records
        /// every failure.
        /// </summary>
        private static bool _farWarned;

        /// <summary>
        /// True only when both movement delegates taken from ValheimTrollMovement resolved to
        /// non-null.
        /// </summary>
        internal static bool SelfCheck()
        {
            return MoveTo != null && LookAt != null;
        }

        /// <summary>
        /// Gives the item the troll's TrollFarmer is after, or an empty string when the troll is
        /// null or has no farmer.
        /// </summary>
        internal static string Farming(Character troll)
        {
            TrollFarmer f = troll != null ? troll.GetComponent<TrollFarmer>() : null;
            if (f == null)
            {
                return "";
            }
            return f.CurrentItem;
        }

        /// <summary>
        /// Does destroying this source give back the item we are after -- directly from its drop
        /// table, or through the log, sub-log or object it leaves behind.
        /// </summary>
        internal static bool Yields(GameObject source, string item, int depth = 0)
        {
            // Caps the chain of leftover prefabs (tree to log to sub-log, or a destructible's
            // spawn): calls at depths 0 to 4 inspect their object, and a fifth nested level
            // returns false, so a prefab chain that loops back on itself still ends.
            if (source == null || depth > 4)
            {
                return false;
            }
            // The first matching component decides; trees and logs also look through what they
            // leave behind, while ore and rock answer from their own drop table only.
            TreeBase tree = source.GetComponent<TreeBase>();
            if (tree != null)
            {
                return Has(tree.m_dropWhenDestroyed, item) || Yields(tree.m_logPrefab, item, depth + 1);
            }
            TreeLog log = source.GetComponent<TreeLog>();
            if (log != null)
            {
                return Has(log.m_dropWhenDestroyed, item) || Yields(log.m_subLogPrefab, item, depth + 1);
            }
            MineRock5 ore = source.GetComponent<MineRock5>();
            if (ore != null)
            {
                return Has(ore.m_dropItems, item);
            }
            MineRock rock = source.GetComponent<MineRock>();
            if (rock != null)
            {
                return Has(rock.m_dropItems, item);
            }
            DropOnDestroyed drop = source.GetComponent<DropOnDestroyed>();
            // A match here returns at once, but a miss falls through so a Destructible's spawned
            // object can still yield the item.
            if (drop != null && Has(drop.m_dropWhenDestroyed, item))
            {
                return true;
            }
            Destructible destr = source.GetComponent<Destructible>();
            return destr != null && destr.m_spawnWhenDestroyed != null
                && Yields(destr.m_spawnWhenDestroyed, item, depth + 1);
        }

        /// <summary>
        /// Matches by the exact name of each drop's item prefab; a null table, null drop list or
        /// null item counts as no match.
        /// </summary>
        private static bool Has(DropTable t, string item)
        {
            if (t == null || t.m_drops == null)
            {
                return false;
            }
            foreach (DropTable.DropData d in t.m_drops)
            {
                if (d.m_item != null && d.m_item.name == item)
                {
                    return true;
                }
            }
            return false;
        }

        internal static string KindOf(GameObject g)
        {
            // Logs are tested before trees, so an object carrying both components reads as a log;
            // FindIn uses this only for debug text.
            if (g.GetComponent<TreeLog>() != null)
            {
                return "log";
            }
            if (g.GetComponent<TreeBase>() != null)
            {
                return "tree";
            }
            if (g.GetComponent<MineRock5>() != null || g.GetComponent<MineRock>() != null)
            {
                return "rock";
            }
            return "other";
        }

        // The tier a tool hit could still do; used to refuse a tree before the troll walks to it.
        static int MinTier(GameObject g)
        {
            TreeBase t = g.GetComponent<TreeBase>();
            if (t != null)
            {
                return t.m_minToolTier;
            }
            TreeLog l = g.GetComponent<TreeLog>();
            if (l != null)
            {
                return l.m_minToolTier;
            }
            MineRock5 m = g.GetComponent<MineRock5>();
            if (m != null)
            {
                return m.m_minToolTier;
            }
            MineRock r = g.GetComponent<MineRock>();
            if (r != null)
            {
                return r.m_minToolTier;
            }
            // Falls back to a Destructible's tier and gives 0 when the object has none of these
            // components.
            Destructible d = g.GetComponent<Destructible>();
            return d == null ? 0 : d.m_minToolTier;
        }

        /// <summary>
        /// Clears `into`, refills it and returns that same list; it stays empty when there is no
        /// scene or the instance map can't be read. Only objects that Source recognises and that
        /// have a collider are kept.
        /// </summary>
        internal static List<Candidate> Gather(Vector3 center, float range, List<Candidate> into)
        {
            into.Clear();
            ZNetScene scene = ZNetScene.instance;
            Dictionary<ZDO, ZNetView> instances = scene != null ? Instances(scene) : null;
            if (instances == null)
            {
                return into;
            }
            long start = Stopwatch.GetTimestamp();
            float r2 = range * range;
            List<NoHitCircle> circles = TrollNoHit.Circles();
            bool anyCircle = circles.Count > 0;
            // the ZDO position may lag the transform a little, so the first cut is a bit wider
            float zdoR2 = (range + 4f) * (range + 4f);
            int near = 0;
            foreach (KeyValuePair<ZDO, ZNetView> kv in instances)
            {
                // The cheap first cut uses the stored ZDO position before touching the transform;
                // for a range of 30 m this keeps objects whose ZDO lies within 34 m.
                if ((kv.Key.GetPosition() - center).sqrMagnitude > zdoR2)
                {
                    continue;
                }
                ZNetView v = kv.Value;
                if (v == null)
                {
                    continue;
                }
                // Counts objects that passed the ZDO cut and still have a view, before the exact
                // transform test.
                near++;
                Vector3 pos = v.transform.position;
                if ((pos - center).sqrMagnitude > r2)
                {
                    continue;
                }
                // With no no-hit circles the per-object circle test is skipped.
                if (anyCircle && TrollNoHit.InsideAny(circles, pos))
                {
                    continue;
                }
                FarmSourceCache src = Source(v);
                if (src == null || src.Collider == null)
                {
                    continue;
                }
                into.Add(new Candidate { G = v.gameObject, Src = src, Pos = pos });
            }
            // Per-call totals accumulate here and are summed up and zeroed only when the debug
            // summary is written.
            long elapsed = Stopwatch.GetTimestamp() - start;
            _gatherTicks += elapsed;
            _gatherCalls++;
            _gatherScene += instances.Count;
            _gatherCands += into.Count;
            _gatherNear += near;
            if (elapsed > _gatherWorst)
            {
                _gatherWorst = elapsed;
            }
            if (ModLog.DebugOn && Time.time >= _nextGatherLog)
            {
                _nextGatherLog = Time.time + 5f;
                // Converts stopwatch ticks to milliseconds; the averages below divide by
                // _gatherCalls, which is at least 1 because this call already counted itself, and
                // use integer division for the object counts.
                double ms = 1000d / Stopwatch.Frequency;
                ModLog.Verbose("TrollFarming: last 5 s - Gather " + _gatherCalls + "x, total "
                    + (_gatherTicks * ms).ToString("F2") + " ms, avg " + (_gatherTicks * ms / _gatherCalls).ToString("F3")
                    + " ms, worst " + (_gatherWorst * ms).ToString("F2") + " ms; scene " + (_gatherScene / _gatherCalls)
                    + " object(s), " + (_gatherNear / _gatherCalls) + " within range by their ZDO position, "
                    + (_gatherCands / _gatherCalls) + " candidate(s) per call");
                _gatherTicks = _gatherWorst = 0L;
                _gatherCalls = _gatherScene = _gatherCands = _gatherNear = 0;
            }
            return into;
        }

        /// <summary>
        /// The closest thing of the right tier, within range, that yields the goal's item and matches
        /// its sources. `hit` is the collider of what was found, so the mining can use that one's own
        /// health. `skip` passes over sources the caller rules out, so the search finds the next one
        /// along instead of the same failure.
        /// </summary>
        internal static GameObject Find(Vector3 center, Vector3 from, TrollFocus.Goal goal, int tier,
            float range, out Collider hit, Func<GameObject, bool> skip = null)
        {
            // Each call allocates a fresh candidate list; FindIn then repeats the range test on
            // it.
            return FindIn(Gather(center, range, new List<Candidate>()),
                new SearchSphere(center, range), from, goal, tier, out hit, skip);
        }

        /// <summary>
        /// Pairs the centre and radius that FindIn cuts candidates to.
        /// </summary>
        internal readonly struct SearchSphere
        {
            internal SearchSphere(Vector3 center, float range)
            {
                Center = center;
                Range = range;
            }

            internal Vector3 Center { get; }

            internal float Range { get; }
        }

        /// <summary>
        /// Filters in a fixed order: null object, range, the caller's skip, tool tier, memoised
        /// yield and source name, then unusable, young or gammeltroll sources, which are counted as
        /// too small. The lowest score wins and ties keep the earlier candidate; `hit` is null when
        /// nothing is found.
        /// </summary>
        internal static GameObject FindIn(List<Candidate> cands, SearchSphere area, Vector3 from,
            TrollFocus.Goal goal, int tier, out Collider hit, Func<GameObject, bool> skip = null)
        {
            Vector3 center = area.Center;
            float range = area.Range;
            string item = goal.Item;
            hit = null;
            GameObject best = null;
            float bestScore = float.MaxValue;
            float r2 = range * range;
            int[] byKind = new int[3];
            int near = 0;
            int tooSmall = 0;
            foreach (Candidate c in cands)
            {
                if (c.G == null)
                {
                    continue;
                }
                // Repeats the range test on the stored position, so a candidate list gathered
                // elsewhere or with a wider range is still cut to this sphere.
                if ((c.Pos - center).sqrMagnitude > r2)
                {
                    continue;
                }
                near++;
                FarmSourceCache src = c.Src;
                if (skip != null && skip(c.G))
                {
                    continue;
                }
                // A source whose minimum tool tier is above the troll's tier can't be broken, so
                // it is passed over before the walk.
                if (src.MinTier > tier || !src.Yields(item)
                    || !TrollFocus.SourceMatches(goal, src.PrefabName))
                {
                    continue;
                }
                if (src.Tier == -1 || (src.Young && ModSettings.FarmSkipYoung.Value)
                    || (!ModSettings.GammeltrollOn && BreakRules.PetrifiedGammeltroll(src.PrefabName)))
                {
                    // too small, young growth, or a petrified gammeltroll while those are off
                    tooSmall++;
                    continue;
                }
                // The debug labels read index 0 as logs and rocks, 1 as trees and 2 as other.
                byKind[src.Tier]++;
                // a tree sticks out of the ground regardless of where its collider happens to reach
                Vector3 aim = src.IsTree ? c.Pos : src.Collider.bounds.ClosestPoint(from);
                // Score combines the source's tier and the distance from `from` to the aim point;
                // for ore and boulders that is the nearest point of the collider bounds, not the
                // centre.
                float score = TamingRules.SourceScore(src.Tier, Vector3.Distance(from, aim));
                if (score < bestScore)
                {
                    bestScore = score;
                    best = c.G;
                    hit = src.Collider;
                }
            }
            // Always cleared by a near search.
            LastScanFull = false;
            if (ModLog.DebugOn)
            {
                LastScan = "sources " + near + ", logs/rocks " + byKind[0] + ", trees " + byKind[1]
                    + ", other " + byKind[2] + ", too small " + tooSmall + ", best "
                    + (best != null ? best.name + " (" + KindOf(best) + ")" : "none");
                if (best != null)
                {
                    // The verbose line is written only when something was found; the short
                    // LastScan text is kept either way.
                    ModLog.Verbose("TrollFarming: search '" + item + "'"
                        + (goal.Sources.Length > 0 ? " from " + string.Join(" / ", goal.Sources) : "")
                        + " within " + range + " m of " + center.ToString("F0") + ": " + LastScan
                        + (best != null ? " score " + bestScore.ToString("F1") : ""));
                }
            }
            else
            {
                // With debug off only the chosen object's name is kept.
                LastScan = "best " + (best != null ? best.name : "none");
            }
            return best;
        }

        // What a prefab is, for the far search: read once per prefab hash.
        private static FarInfo FarOf(int hash)
        {
            // A default FarInfo reads as not a source with tier 0, and it is stored whatever the
            // outcome, so each hash is inspected once.
            FarInfo info;
            if (FarKnown.TryGetValue(hash, out info))
            {
                return info;
            }
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(hash) : null;
            if (prefab != null)
            {
                bool isTree = prefab.GetComponent<TreeBase>() != null;
                bool isLog = prefab.GetComponent<TreeLog>() != null;
                bool isRock = prefab.GetComponent<MineRock5>() != null || prefab.GetComponent<MineRock>() != null;
                // Only trees, logs and rocks count in the far search; unlike the live search,
                // plain destructibles are never sources here.
                if (isTree | isLog | isRock)
                {
                    info.Source = true;
                    info.Name = Utils.GetPrefabName(prefab);
                    info.MinTier = MinTier(prefab);
                    // Only trees can be young growth.
                    info.Young = !isLog && !isRock && TamingRules.IsYoungGrowth(info.Name);
                }
            }
            FarKnown[hash] = info;
            return info;
        }

        private static bool FarYieldsItem(int hash, string item)
        {
            // Packs the prefab hash, shifted up 20 bits, and the item's stable hash into one key
            // so a yield answer is cached per prefab and item pair.
            long key = (long)hash << 20 ^ item.GetStableHashCode();
            bool yields;
            if (FarYields.TryGetValue(key, out yields))
            {
                return yields;
            }
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(hash) : null;
            // A hash with no prefab is cached as not yielding.
            yields = prefab != null && Yields(prefab, item);
            FarYields[key] = yields;
            return yields;
        }

        /// <summary>
        /// Range is the outer radius of the far ring and NearRange the inner radius left to the
        /// live search.
        /// </summary>
        internal readonly struct SearchRange
        {
            internal SearchRange(float range, float nearRange)
            {
                Range = range;
                NearRange = nearRange;
            }

            internal float Range { get; }

            internal float NearRange { get; }
        }

        // The far search: every object record in the zones around `from`, between the near range
        // (left to the live search) and the full range. The first goal with a match wins.
        internal static bool FindFar(Vector3 from, SearchRange band, int tier, IEnumerable<TrollFocus.Goal> goals,
            Func<Vector3, bool> skip, out Vector3 pos, out string item)
        {
            float range = band.Range;
            float nearRange = band.NearRange;
            pos = Vector3.zero;
            item = "";
            ZDOMan zdoMan = ZDOMan.instance;
            // Without ZDOMan, a scene or the reflected FindObjects method, the search returns
            // false with an empty item and zero position.
            if (zdoMan == null || ZNetScene.instance == null || FindObjectsMethod == null)
            {
                return false;
            }
            // The goals are copied once because they are walked again for each object record.
            List<TrollFocus.Goal> goalList = new List<TrollFocus.Goal>(goals);
            // Best squared distance and position per goal, in the goals' order.
            float[] bestDist = new float[goalList.Count];
            Vector3[] bestPos = new Vector3[goalList.Count];
            for (int i = 0; i < bestDist.Length; i++)
            {
                bestDist[i] = float.MaxValue;
            }
            long start = Stopwatch.GetTimestamp();
            // FarZdos is one shared static list, cleared and refilled on every call.
            FarZdos.Clear();
            Vector2s zone = ZoneSystem.GetZone(from);
            // The division assumes zones 64 m across: a range of 150 m gives ceil(2.34) = 3, so a
            // 7 by 7 block of 49 zones around the troll's zone is read.
            int zones = Mathf.CeilToInt(range / 64f);
            // Creates an instance of whatever type FindObjects takes as its third parameter and
            // passes the same object on every zone call.
            object scratch = Activator.CreateInstance(FindObjectsMethod.GetParameters()[2].ParameterType);
            try
            {
                for (int x = -zones; x <= zones; x++)
                {
                    for (int y = -zones; y <= zones; y++)
                    {
                        FindObjectsMethod.Invoke(zdoMan, new object[]
                        {
                            new Vector2s((short)(zone.x + x), (short)(zone.y + y)), FarZdos, scratch
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // Reflection wraps the thrown exception, so the inner one carries the real type
                // and message.
                Exception inner = ex.InnerException ?? ex;
                LastFar = "FAILED: " + inner.GetType().FullName + ": " + inner.Message;
                if (!_farWarned)
                {
                    _farWarned = true;
                    ModLog.Warn("TrollFarming: the long-range search failed once and is skipped: " + LastFar);
                }
                // Partial results are dropped, and LastFar keeps the reason.
                FarZdos.Clear();
                return false;
            }
            float r2 = range * range;
            float near2 = nearRange * nearRange;
            bool skipYoung = ModSettings.FarmSkipYoung.Value;
            int sources = 0;
            foreach (ZDO zdo in FarZdos)
            {
                if (zdo == null)
                {
                    continue;
                }
                Vector3 p = zdo.GetPosition();
                // Distances are horizontal only; height is ignored.
                float dx = p.x - from.x;
                float dz = p.z - from.z;
                float d2 = dx * dx + dz * dz;
                // The ring excludes the near radius itself and includes the outer one: with near
                // 40 m and range 150 m, a record at exactly 40 m is skipped and one at exactly 150
                // m is kept.
                if (d2 > r2 || d2 <= near2)
                {
                    continue;
                }
                int hash = zdo.GetPrefab();
                FarInfo info = FarOf(hash);
                if (!info.Source || info.MinTier > tier || (info.Young & skipYoung))
                {
                    continue;
                }
                if (!ModSettings.GammeltrollOn && BreakRules.PetrifiedGammeltroll(info.Name))
                {
                    continue;
                }
                // Counts records that pass the prefab filters, before any goal is matched.
                sources++;
                for (int g = 0; g < goalList.Count; g++)
                {
                    // The distance test runs first, so the yield lookup and name match run only
                    // for records closer than that goal's best so far; an equal distance keeps the
                    // earlier record.
                    if (d2 >= bestDist[g] || !FarYieldsItem(hash, goalList[g].Item)
                        || !TrollFocus.SourceMatches(goalList[g], info.Name))
                    {
                        continue;
                    }
                    // The caller's skip is asked only about positions that would improve a goal's
                    // best.
                    if (skip != null && skip(p))
                    {
                        continue;
                    }
                    bestDist[g] = d2;
                    bestPos[g] = p;
                }
            }
            double elapsedMs = (Stopwatch.GetTimestamp() - start) * 1000d / Stopwatch.Frequency;
            LastFar = FarZdos.Count + " object(s) known, " + sources + " source(s) in " + nearRange.ToString("0")
                + " .. " + range.ToString("0") + " m, " + elapsedMs.ToString("F1") + " ms";
            // Goals are tried in the order given, so a match for the first goal at 140 m beats a
            // second goal's match at 60 m.
            for (int g = 0; g < goalList.Count; g++)
            {
                if (bestDist[g] >= float.MaxValue)
                {
                    continue;
                }
                pos = bestPos[g];
                item = goalList[g].Item;
                // The stored squared distance is turned back into metres only for the text.
                LastFar = LastFar + ", best " + item + " " + Mathf.Sqrt(bestDist[g]).ToString("F0") + " m away";
                return true;
            }
            return false;
        }

        /// <summary>
        /// Memoised by the view's instance id, with null stored for objects that are no source, so
        /// each object is inspected once until the cache is cleared.
        /// </summary>
        private static FarmSourceCache Source(ZNetView v)
        {
            int id = v.GetInstanceID();
            FarmSourceCache src;
            if (Known.TryGetValue(id, out src))
            {
                return src;
            }
            GameObject g = v.gameObject;
            bool isTree = g.GetComponent<TreeBase>() != null;
            bool isLog = g.GetComponent<TreeLog>() != null;
            bool isRock = g.GetComponent<MineRock5>() != null || g.GetComponent<MineRock>() != null;
            // A Destructible counts as other only when it is none of tree, log or rock.
            bool isOther = !isTree && !isLog && !isRock && g.GetComponent<Destructible>() != null;
            // Past 20000 entries the cache is emptied wholesale; a FarmSourceCache already on an
            // object is then reused and refilled when the object is seen again.
            if (Known.Count > 20000)
            {
                Known.Clear();
            }
            if (!isTree && !isLog && !isRock && !isOther)
            {
                Known[id] = null;
                return null;
            }
            src = g.GetComponent<FarmSourceCache>();
            if (src == null)
            {
                src = g.AddComponent<FarmSourceCache>();
            }
            // May be null when the object has only trigger colliders; Gather then drops the
            // candidate, and the tier is worked out from a height of 0.
            src.Collider = Biggest(g);
            src.IsTree = isTree;
            src.PrefabName = Utils.GetPrefabName(g);
            src.MinTier = MinTier(g);
            src.Young = !isLog && !isRock && TamingRules.IsYoungGrowth(src.PrefabName);
            // The collider's height and MinOtherHeight go into the tier, so low ore or boulders
            // can come out unusable (-1).
            src.Tier = TamingRules.Tier(isLog, isRock, isTree,
                src.Collider != null ? src.Collider.bounds.size.y : 0f, MinOtherHeight);
            Known[id] = src;
            return src;
        }

        // The still-standing hit area of an ore rock nearest to `from`, or null.
        internal static Collider LiveArea(GameObject source, Vector3 from)
        {
            // Looks up the parent chain, so a child collider of the ore rock also works.
            MineRock5 rock = source != null ? source.GetComponentInParent<MineRock5>() : null;
            if (rock == null || HitAreas == null)
            {
                return null;
            }
            // The rock's hit areas are read by reflection as a plain list, and each area's
            // m_collider and m_health fields are looked up per element.
            System.Collections.IList areas = HitAreas.GetValue(rock) as System.Collections.IList;
            if (areas == null)
            {
                return null;
            }
            Collider best = null;
            float bestD2 = float.MaxValue;
            foreach (object area in areas)
            {
                if (area == null)
                {
                    continue;
                }
                Type t = area.GetType();
                FieldInfo colliderField = AccessTools.Field(t, "m_collider");
                FieldInfo healthField = AccessTools.Field(t, "m_health");
                Collider col = colliderField != null ? colliderField.GetValue(area) as Collider : null;
                // A missing health field counts as alive.
                float health = healthField != null ? (float)healthField.GetValue(area) : 1f;
                if (col == null || !col.enabled || health <= 0f)
                {
                    continue;
                }
                // The nearest area is chosen by its bounds centre, not the nearest surface point.
                float d2 = (col.bounds.center - from).sqrMagnitude;
                if (d2 < bestD2)
                {
                    bestD2 = d2;
                    best = col;
                }
            }
            return best;
        }

        /// <summary>
        /// Picks the non-trigger collider on the object or its children with the largest squared
        /// bounds diagonal: a 1 by 1 by 4 box scores 18 and beats a 2 by 2 by 2 box at 12. Returns
        /// null when there is none.
        /// </summary>
        internal static Collider Biggest(GameObject g)
        {
            Collider best = null;
            float bestSize = -1f;
            foreach (Collider c in g.GetComponentsInChildren<Collider>())
            {
                if (c == null || c.isTrigger)
                {
                    continue;
                }
                float size = c.bounds.size.sqrMagnitude;
                if (size > bestSize)
                {
                    bestSize = size;
                    best = c;
                }
            }
            return best;
        }

        /// <summary>
        /// Only SelfCheck reads MoveTo and LookAt here.
        /// </summary>
        private static readonly Func<BaseAI, float, Vector3, float, bool, bool> MoveTo = ValheimTrollMovement.MoveToFn;

        private static readonly Action<BaseAI, Vector3> LookAt = ValheimTrollMovement.LookAtFn;

        /// <summary>
        /// Reads the scene's private map from ZDO to live view, which Gather walks.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZNetScene, Dictionary<ZDO, ZNetView>> Instances =
            AccessTools.FieldRefAccess<ZNetScene, Dictionary<ZDO, ZNetView>>("m_instances");

        /// <summary>
        /// Instance id to source cache, with null meaning checked and not a source.
        /// </summary>
        private static readonly Dictionary<int, FarmSourceCache> Known = new Dictionary<int, FarmSourceCache>();

        /// <summary>
        /// Short text of the last near search, filled in by FindIn.
        /// </summary>
        internal static string LastScan = "";

        /// <summary>
        /// Prefab hash to what the far search knows about it.
        /// </summary>
        private static readonly Dictionary<int, FarInfo> FarKnown = new Dictionary<int, FarInfo>();

        /// <summary>
        /// Keyed by the combined prefab and item hash built in FarYieldsItem.
        /// </summary>
        private static readonly Dictionary<long, bool> FarYields = new Dictionary<long, bool>();

        private static readonly List<ZDO> FarZdos = new List<ZDO>();

        /// <summary>
        /// Text of the last far search, including the failure reason when it failed.
        /// </summary>
        internal static string LastFar = "";

        /// <summary>
        /// Null when the method can't be found, and then FindFar always returns false.
        /// </summary>
        private static readonly MethodInfo FindObjectsMethod = AccessTools.Method(typeof(ZDOMan), "FindObjects");

        /// <summary>
        /// Read by LiveArea; when it is null, LiveArea returns null.
        /// </summary>
        private static readonly FieldInfo HitAreas = AccessTools.Field(typeof(MineRock5), "m_hitAreas");

        // --- the troll ai -------------------------------------------------------------------
        // Only the owner steers. Combat, holding and returning home come first; then the farmer
        // gets its step, and when it acts the frame is his, not vanilla's.
        internal static class Steer
        {
            /// <summary>
            /// Returning true lets the original AI method run; returning false with __result set to
            /// true means this code took the frame. Null instances, non-trolls, non-owners and
            /// refused riders go to vanilla.
            /// </summary>
            internal static bool Prefix(MonsterAI __instance, float dt, ref bool __result)
            {
                if (__instance == null)
                {
                    return true;
                }
                if (!TrollTaming.IsTroll(__instance))
                {
                    return true;
                }
                ZNetView net = __instance.GetComponent<ZNetView>();
                if (net == null || !net.IsValid() || !net.IsOwner())
                {
                    return true;
                }
                if (RiddenGate.Refuses(__instance.GetComponent<Character>(), "TrollFarming.Steer"))
                {
                    return true;
                }
                TrollSlam slam = __instance.GetComponent<TrollSlam>();
                // Slam, rage and chase are asked in that order, and the first whose Step returns
                // true takes the frame.
                if (slam != null && slam.Step(__instance))
                {
                    __result = true;
                    return false;
                }
                TrollRage rage = __instance.GetComponent<TrollRage>();
                if (rage != null && rage.Step(__instance, dt))
                {
                    __result = true;
                    return false;
                }
                TrollChase chase = __instance.GetComponent<TrollChase>();
                if (chase != null && chase.Step(__instance, dt))
                {
                    __result = true;
                    return false;
                }
                Character tc = __instance.GetComponent<Character>();
                // A farming troll that TrollCounter is ignoring and that has no forced guard
                // target drops its guard target before TrollGuard.Keep runs.
                if (TrollCounter.Ignoring(tc) && !TrollGuard.HasForced(tc)
                    && __instance.GetComponent<TrollFarmer>() != null)
                {
                    TrollGuard.ClearTarget(__instance);
                }
                // Runs every frame that gets past combat, whether or not the troll then holds,
                // returns or farms.
                TrollGuard.Keep(__instance);
                // A troll holding its home circle stands still.
                if (TrollHold.Holds(__instance))
                {
                    __instance.StopMoving();
                    __result = true;
                    return false;
                }
                TrollReturn ret = __instance.GetComponent<TrollReturn>();
                if (ret != null && ret.Step(__instance, dt))
                {
                    __result = true;
                    return false;
                }
                TrollFarmer f = __instance.GetComponent<TrollFarmer>();
                // A troll without a farmer leaves the frame to vanilla.
                if (f == null)
                {
                    return true;
                }
                ZNetView znv = __instance.GetComponent<ZNetView>();
                if (znv == null || !znv.IsValid() || !znv.IsOwner())
                {
                    return true;
                }
                // The farmer's Step decides: true takes the frame, false hands it back to vanilla.
                bool farming = f.Step(__instance, dt);
                if (farming)
                {
                    __result = true; // it did: this frame is his, not vanilla's
                }
                return !farming;
            }
        }

        /// <summary>
        /// Pos is the transform position when the candidate was gathered, and FindIn re-tests it
        /// against its own sphere.
        /// </summary>
        internal struct Candidate
        {
            internal GameObject G;
            internal FarmSourceCache Src;
            internal Vector3 Pos;
        }

        /// <summary>
        /// The default value means not a source; only trees, logs and rocks get their flags and
        /// name filled in.
        /// </summary>
        internal struct FarInfo
        {
            internal bool Source;
            internal bool Young;
            internal string Name;
            internal int MinTier;
        }
    }
}

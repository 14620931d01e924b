/*
 * Finds things a troll can farm and steers the troll each AI tick. Gather walks the live scene's
 * network views inside a sphere, skips any within the bed's no-hit radius, and classifies each
 * view through Source, which caches per instance id and attaches a FarmSourceCache. FindIn filters
 * those candidates by tool tier, yielded item, goal source and growth, then keeps the lowest
 * TamingRules score. FindFar scans the ZDOs of the zones around the troll for a ring between a
 * near and a far range, using per-prefab caches. Steer.Prefix tries the slam, rage, chase, hold,
 * return and farming steps in that order before MonsterAI.UpdateAI runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

using HarmonyLib;

using FensaroCore.Common;

using SteveTheTroll.Configuration;
using SteveTheTroll.Features.Trolls.Combat.Infrastructure;
using SteveTheTroll.Features.Trolls.Contracts;
using SteveTheTroll.Features.Trolls.Movement.Infrastructure;
using SteveTheTroll.Features.Trolls.Taming.Domain;
using SteveTheTroll.Ui;

using UnityEngine;

namespace SteveTheTroll.Features.Trolls.Farming.Infrastructure
{
    // Finds what a troll can farm: trees, logs, rocks and breakable pieces that drop the
    // wanted item, close by in the live scene and farther out in the known objects.
    internal static class TrollFarming
    {
        /// <summary>
        /// SelfCheck reports whether this delegate and LookAt both resolved from
        /// ValheimTrollMovement.
        /// </summary>
        private static readonly Func<BaseAI, float, Vector3, float, bool, bool> MoveTo =
            ValheimTrollMovement.MoveToFn;

        private static readonly Action<BaseAI, Vector3> LookAt = ValheimTrollMovement.LookAtFn;
        /// <summary>
        /// Source passes this height to TamingRules.Tier together with the height of the largest
        /// collider's bounds.
        /// </summary>
        private const float MinOtherHeight = 1.2f;

        /// <summary>
        /// Reads ZNetScene's private m_instances dictionary, which is Gather's only source of live
        /// network views.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZNetScene, Dictionary<ZDO, ZNetView>> Instances =
            AccessTools.FieldRefAccess<ZNetScene, Dictionary<ZDO, ZNetView>>("m_instances");

        internal static bool LastScanFull;

        // Growth observer: the cost of Gather is summed up, and with debug on one summary
        // is logged per five seconds.
        private static long _gatherTicks;

        private static long _gatherWorst;
        private static int _gatherCalls;
        private static int _gatherScene;
        private static int _gatherCands;
        /// <summary>
        /// This is a Time.time deadline that starts at zero, so the first Gather with debug on logs
        /// at once.
        /// </summary>
        private static float _nextGatherLog;

        /// <summary>
        /// True only when both movement delegates were found.
        /// </summary>
        internal static bool SelfCheck()
            => MoveTo != null && LookAt != null;

        // The item a troll is farming, or "" when it is not a farmer.
        internal static string Farming(Character troll)
        {
            // A troll without a TrollFarmer component, or a null troll, yields "".
            var farmer = troll != null ? troll.GetComponent<TrollFarmer>() : null;
            return farmer != null ? farmer.CurrentItem : "";
        }

        /// <summary>
        /// Checks recursively. A tree checks its own drops, then its log prefab. A log checks its
        /// drops, then its sub-log prefab. Rocks check only their drop items, and every other
        /// object falls to DropOnDestroyed and then to Destructible's spawn. Trees, logs and rocks
        /// return early, so their DropOnDestroyed is never consulted. Depth runs from 0 to 4, so a
        /// chain of tree, log and sub-logs is followed for at most five objects; the next level
        /// returns false.
        /// </summary>
        internal static bool Yields(GameObject source, string item, int depth = 0)
        {
            if (source == null || depth > 4)
            {
                return false;
            }

            var tree = source.GetComponent<TreeBase>();
            if (tree != null)
            {
                return Has(tree.m_dropWhenDestroyed, item) || Yields(tree.m_logPrefab, item, depth + 1);
            }

            var log = source.GetComponent<TreeLog>();
            if (log != null)
            {
                return Has(log.m_dropWhenDestroyed, item) || Yields(log.m_subLogPrefab, item, depth + 1);
            }

            var rock = source.GetComponent<MineRock5>();
            if (rock != null)
            {
                return Has(rock.m_dropItems, item);
            }

            var oldRock = source.GetComponent<MineRock>();
            if (oldRock != null)
            {
                return Has(oldRock.m_dropItems, item);
            }

            var drops = source.GetComponent<DropOnDestroyed>();
            // A DropOnDestroyed that lacks the item does not end the check; the Destructible spawn
            // is still tried.
            if (drops != null && Has(drops.m_dropWhenDestroyed, item))
            {
                return true;
            }

            // Destructibles yield what spawns when they break: "m_spawnWhenDestroyed".
            var destructible = source.GetComponent<Destructible>();

            return destructible != null
                   && destructible.m_spawnWhenDestroyed != null
                   && Yields(destructible.m_spawnWhenDestroyed, item, depth + 1);
        }

        /// <summary>
        /// An item matches only when its prefab's name equals the given string exactly. A null
        /// table or null drop list gives false.
        /// </summary>
        private static bool Has(DropTable t, string item)
        {
            if (t?.m_drops == null)
            {
                return false;
            }

            foreach (var d in t.m_drops)
            {
                if (d.m_item != null && d.m_item.name == item)
                {
                    return true;
                }
            }

            return false;
        }

        // A candidate, sorted by kind - the diagnosis shows which kinds exist near a troll.
        internal static string KindOf(GameObject g)
        {
            // Log is tested before tree, so an object carrying both components counts as a log.
            if (g.GetComponent<TreeLog>() != null)
            {
                return "log";
            }

            if (g.GetComponent<TreeBase>() != null)
            {
                return "tree";
            }

            return g.GetComponent<MineRock5>() != null || g.GetComponent<MineRock>() != null ? "rock" : "other";
        }

        /// <summary>
        /// The first component found wins, in the order tree, log, MineRock5, MineRock,
        /// Destructible. An object with none of them gets 0, which passes any tool tier.
        /// </summary>
        private static int MinTier(GameObject g)
        {
            var tree = g.GetComponent<TreeBase>();
            if (tree != null)
            {
                return tree.m_minToolTier;
            }

            var log = g.GetComponent<TreeLog>();
            if (log != null)
            {
                return log.m_minToolTier;
            }

            var rock5 = g.GetComponent<MineRock5>();
            if (rock5 != null)
            {
                return rock5.m_minToolTier;
            }

            var rock = g.GetComponent<MineRock>();
            if (rock != null)
            {
                return rock.m_minToolTier;
            }

            var destructible = g.GetComponent<Destructible>();
            return destructible != null ? destructible.m_minToolTier : 0;
        }

        /// <summary>
        /// Pos is the transform position taken when the candidate was gathered, and it is not
        /// updated afterwards.
        /// </summary>
        internal struct Candidate
        {
            internal GameObject G;
            internal FarmSourceCache Src;
            internal Vector3 Pos;
        }

        /// <summary>
        /// Keyed by ZNetView instance id; a null value records an object already known not to be a
        /// source.
        /// </summary>
        private static readonly Dictionary<int, FarmSourceCache> Known = new Dictionary<int, FarmSourceCache>();
        internal static string LastScan = "";

        /// <summary>
        /// Clears the caller's list, refills it and returns the same list. With no scene or no
        /// instance dictionary the list comes back empty. Squared distances are compared: a range
        /// of 10 gives sq 100, so an object at (6, 0, 8) from the center has sqMagnitude 100, is
        /// not above it and is kept.
        /// </summary>
        internal static List<Candidate> Gather(Vector3 center, float range, List<Candidate> into)
        {
            into.Clear();
            var scene = ZNetScene.instance;
            Dictionary<ZDO, ZNetView> instances = scene != null ? Instances(scene) : null;
            if (instances == null)
            {
                return into;
            }

            long start = Stopwatch.GetTimestamp();

            var sq = range * range;
            bool hasBed = TrollNoHit.Bed(out var bed);
            float holdR = ModSettings.NoHitRadius.Value;
            // The bed guard applies only when the mod is on, a bed is found and the radius is
            // positive. Any object inside that radius of the bed is dropped.
            bool farGuard = ModSettings.On && hasBed && holdR > 0f;
            foreach (var view in instances.Values)
            {
                if (view == null)
                {
                    continue;
                }

                var pos = view.transform.position;
                if ((pos - center).sqrMagnitude > sq)
                {
                    continue;
                }

                if (farGuard && TrollNoHit.Inside(bed, pos, holdR))
                {
                    continue;
                }

                var src = Source(view);
                // Sources without a collider are dropped, because FindIn needs Src.Collider both
                // for the reach point and for the hit it returns.
                if (src == null || src.Collider == null)
                {
                    continue;
                }

                into.Add(new Candidate { G = view.gameObject, Src = src, Pos = pos });
            }

            // Timing and counts add up across calls until the next debug log resets them.
            long spent = Stopwatch.GetTimestamp() - start;
            _gatherTicks += spent;
            _gatherCalls++;
            _gatherScene += instances.Count;
            _gatherCands += into.Count;
            if (spent > _gatherWorst)
            {
                _gatherWorst = spent;
            }

            if (ModLog.DebugOn && Time.time >= _nextGatherLog)
            {
                _nextGatherLog = Time.time + 5f;
                // This converts stopwatch ticks to milliseconds. _gatherCalls is at least 1 here,
                // because this call already counted itself.
                var ms = 1000.0 / Stopwatch.Frequency;
                ModLog.Verbose(
                    "TrollFarming: last 5 s - Gather " + _gatherCalls + "x, total "
                    + (_gatherTicks * ms).ToString("F2") + " ms, avg " + (_gatherTicks * ms / _gatherCalls).ToString("F3")
                    + " ms, worst " + (_gatherWorst * ms).ToString("F2") + " ms; scene " + (_gatherScene / _gatherCalls)
                    + " object(s), " + (_gatherCands / _gatherCalls) + " candidate(s) per call");
                _gatherTicks = _gatherWorst = 0;
                _gatherCalls = _gatherScene = _gatherCands = 0;
            }

            return into;
        }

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
        /// Allocates a new pool on every call and then defers to FindIn with the same center and
        /// range.
        /// </summary>
        internal static GameObject Find(
            Vector3 center,
            Vector3 from,
            TrollFocus.Goal goal,
            int tier,
            float range,
            out Collider hit,
            Func<GameObject, bool> skip = null)
        {
            var pool = Gather(center, range, new List<Candidate>());
            return FindIn(pool, new SearchSphere(center, range), from, goal, tier, out hit, skip);
        }

        internal static GameObject FindIn(
            List<Candidate> cands,
            SearchSphere area,
            Vector3 from,
            TrollFocus.Goal goal,
            int tier,
            out Collider hit,
            Func<GameObject, bool> skip = null)
        {
            // Distance is checked again against this area, so a pool gathered around another point
            // or with a wider range can be reused.
            var center = area.Center;
            var range = area.Range;
            var item = goal.Item;
            hit = null;
            GameObject best = null;
            var bestScore = float.MaxValue;
            var sq = range * range;
            var counts = new int[3]; // logs/rocks, trees, other
            int sources = 0,
                young = 0;
            foreach (var c in cands)
            {
                // Destroyed Unity objects compare equal to null, so candidates destroyed since
                // gathering are skipped.
                if (c.G == null)
                {
                    continue;
                }

                if ((c.Pos - center).sqrMagnitude > sq)
                {
                    continue;
                }

                // The diagnostic "sources" count includes everything in range, before the skip,
                // tier and item filters run.
                sources++;
                FarmSourceCache src = c.Src;
                if (skip != null && skip(c.G))
                {
                    continue;
                }

                if (src.MinTier > tier || !src.Yields(item))
                {
                    continue;
                }

                if (!TrollFocus.SourceMatches(goal, src.PrefabName))
                {
                    continue;
                }

                // A Tier of -1, or young growth while FarmSkipYoung is set, counts as "too small"
                // in the diagnosis.
                if (src.Tier == -1 || (src.Young && ModSettings.FarmSkipYoung.Value))
                {
                    young++;
                    continue;
                }

                // This relies on Tier being 0, 1 or 2 once -1 has been filtered out, and the value
                // picks the logs/rocks, trees or other slot.
                counts[src.Tier]++;

                // The distance is measured to a tree where it stands, and to the closest
                // point of the collider for anything else.
                var reach = src.IsTree ? c.Pos : src.Collider.bounds.ClosestPoint(from);

                var score = TamingRules.SourceScore(src.Tier, Vector3.Distance(from, reach));
                // Lower scores win, and on a tie the earlier candidate stays.
                if (score >= bestScore)
                {
                    continue;
                }

                bestScore = score;
                best = c.G;
                hit = src.Collider;
            }

            LastScanFull = false; // the pool is always walked to the end
            // With debug on, LastScan gets per-kind counts, and a verbose line is logged only when
            // a best candidate was found.
            if (ModLog.DebugOn)
            {
                LastScan = "sources " + sources + ", logs/rocks " + counts[0] + ", trees " + counts[1]
                           + ", other " + counts[2] + ", too small " + young + ", best "
                           + (best != null ? best.name + " (" + KindOf(best) + ")" : "none");
                if (best != null)
                {
                    ModLog.Verbose(
                        "TrollFarming: search '" + item + "'"
                        + (goal.Sources.Length > 0 ? " from " + string.Join(" / ", goal.Sources) : "")
                        + " within " + range + " m of " + center.ToString("F0") + ": " + LastScan
                        + (best != null ? " score " + bestScore.ToString("F1") : ""));
                }
            }
            else
            {
                // With debug off, only the best candidate's name is kept.
                LastScan = "best " + (best != null ? best.name : "none");
            }

            return best;
        }

        /// <summary>
        /// Range is the outer radius of the long-range ring and NearRange its inner radius.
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

        // What a known prefab is - answered once per prefab hash.
        // Whether it yields an item is cached per (hash, item) below.
        private static readonly Dictionary<int, FarInfo> FarKnown = new Dictionary<int, FarInfo>();

        /// <summary>
        /// A default FarInfo, with Source false, is what gets cached for prefabs that are not
        /// trees, logs or rocks and for hashes whose prefab is not found.
        /// </summary>
        internal struct FarInfo
        {
            internal bool Source;
            internal bool Young;
            internal string Name;
            internal int MinTier;
        }

        /// <summary>
        /// Keyed by the prefab hash combined with the item's stable hash, as built in
        /// FarYieldsItem.
        /// </summary>
        private static readonly Dictionary<long, bool> FarYields = new Dictionary<long, bool>();

        /// <summary>
        /// Only trees, logs and rocks count as sources in the long-range search; Destructible
        /// pieces do not. Only trees can be young.
        /// </summary>
        private static FarInfo FarOf(int hash)
        {
            if (FarKnown.TryGetValue(hash, out var info))
            {
                return info;
            }

            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(hash) : null;
            if (prefab != null)
            {
                var tree = prefab.GetComponent<TreeBase>() != null;
                var log = prefab.GetComponent<TreeLog>() != null;
                var rock = prefab.GetComponent<MineRock5>() != null || prefab.GetComponent<MineRock>() != null;
                if (tree || log || rock)
                {
                    info.Source = true;
                    info.Name = Utils.GetPrefabName(prefab);
                    info.MinTier = MinTier(prefab);
                    info.Young = !log && !rock && TamingRules.IsYoungGrowth(info.Name);
                }
            }

            FarKnown[hash] = info;
            return info;
        }

        /// <summary>
        /// This is one shared list, cleared at the start of each FindFar call and after a failed
        /// search.
        /// </summary>
        private static readonly List<ZDO> FarZdos = new List<ZDO>();
        internal static string LastFar = "";

        private static bool FarYieldsItem(int hash, string item)
        {
            // The prefab hash is shifted 20 bits up and XORed with the item's stable hash, which
            // is widened to long. For example, hash 3 becomes 3145728 before the XOR.
            long key = ((long)hash << 20) ^ item.GetStableHashCode();
            if (FarYields.TryGetValue(key, out var cached))
            {
                return cached;
            }

            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(hash) : null;
            cached = prefab != null && Yields(prefab, item);
            FarYields[key] = cached;
            return cached;
        }

        // The long-range search asks ZDOMan for the objects of every zone around the troll.
        private static readonly MethodInfo FindObjectsMethod =
            AccessTools.Method(typeof(ZDOMan), "FindObjects");

        /// <summary>
        /// LiveArea returns null whenever this reflection lookup finds nothing.
        /// </summary>
        private static readonly FieldInfo HitAreas = AccessTools.Field(typeof(MineRock5), "m_hitAreas");

        // A failing search is reported once per session; the next call tries again.
        private static bool _farWarned;

        /// <summary>
        /// Finds the nearest matching position separately for each goal, inside the ring from
        /// NearRange to Range. It then returns the first goal, in list order, that found anything,
        /// so goal order acts as priority rather than distance across goals. It returns false when
        /// the managers or the reflected method are missing, when the zone query throws, or when no
        /// goal matched.
        /// </summary>
        internal static bool FindFar(
            Vector3 from,
            SearchRange band,
            int tier,
            IEnumerable<TrollFocus.Goal> goals,
            Func<Vector3, bool> skip,
            out Vector3 pos,
            out string item)
        {
            var range = band.Range;
            var nearRange = band.NearRange;
            pos = Vector3.zero;
            item = "";
            var zdoMan = ZDOMan.instance;
            if (zdoMan == null || ZNetScene.instance == null || FindObjectsMethod == null)
            {
                return false;
            }

            // Each goal starts with float.MaxValue as its best squared distance, meaning nothing
            // found yet.
            var list = new List<TrollFocus.Goal>(goals);
            var bestSq = new float[list.Count];
            var bestPos = new Vector3[list.Count];
            for (var i = 0; i < bestSq.Length; i++)
            {
                bestSq[i] = float.MaxValue;
            }

            long t0 = Stopwatch.GetTimestamp();
            FarZdos.Clear();
            var c = ZoneSystem.GetZone(from);
            // The zone square spans cells zones in each direction, so a range of 100 gives cells 2
            // and a 5 by 5 block of zones around the troll's own zone.
            var cells = Mathf.CeilToInt(range / 64f);
            // Creates a default instance of FindObjects' third parameter type, and the same
            // instance is passed to every zone call.
            var filter = Activator.CreateInstance(FindObjectsMethod.GetParameters()[2].ParameterType);
            try
            {
                for (var dx = -cells; dx <= cells; dx++)
                {
                    for (var dz = -cells; dz <= cells; dz++)
                    {
                        FindObjectsMethod.Invoke(
                            zdoMan, new object[] { new Vector2s((short)(c.x + dx), (short)(c.y + dz)), FarZdos, filter });
                    }
                }
            }
            catch (Exception e)
            {
                // A failure raised inside a reflected call arrives as a TargetInvocationException,
                // so the inner message is preferred. LastFar is updated on every failure, but the
                // warning is logged only once.
                LastFar = "FAILED: " + (e.InnerException != null ? e.InnerException.Message : e.Message);
                if (!_farWarned)
                {
                    _farWarned = true;
                    ModLog.Warn("TrollFarming: the long-range search failed once and is skipped: " + LastFar);
                }

                FarZdos.Clear();
                return false;
            }

            var farSq = range * range;
            var nearSq = nearRange * nearRange;
            bool skipYoung = ModSettings.FarmSkipYoung.Value;
            int scanned = 0;
            foreach (var zdo in FarZdos)
            {
                if (zdo == null)
                {
                    continue;
                }

                var p = zdo.GetPosition();
                var dx = p.x - from.x;
                var dz = p.z - from.z;
                // Only horizontal distance counts. With a near range of 20 and a far range of 60,
                // an object exactly 20 m away (d 400) is skipped, while one exactly 60 m away (d
                // 3600) is kept.
                var d = dx * dx + dz * dz;
                if (d > farSq || d <= nearSq)
                {
                    continue;
                }

                var hash = zdo.GetPrefab();
                FarInfo info = FarOf(hash);
                // The prefab-level filters run before any goal, so non-sources cost only one
                // cached lookup.
                if (!info.Source || info.MinTier > tier || (info.Young && skipYoung))
                {
                    continue;
                }

                scanned++;

                // Every goal is matched against the same scan.
                for (var i = 0; i < list.Count; i++)
                {
                    // Only a strictly nearer hit replaces the goal's best. The skip predicate is
                    // tested last, and only for such hits.
                    if (d >= bestSq[i] || !FarYieldsItem(hash, list[i].Item)
                                       || !TrollFocus.SourceMatches(list[i], info.Name))
                    {
                        continue;
                    }

                    if (skip != null && skip(p))
                    {
                        continue;
                    }

                    bestSq[i] = d;
                    bestPos[i] = p;
                }
            }

            // LastFar reports how many objects were fetched, how many sources passed the filters,
            // the ring and the elapsed time.
            double ms = (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;
            LastFar = FarZdos.Count + " object(s) known, " + scanned + " source(s) in "
                      + nearRange.ToString("0") + " .. " + range.ToString("0") + " m, " + ms.ToString("F1") + " ms";
            for (var i = 0; i < list.Count; i++)
            {
                if (bestSq[i] >= float.MaxValue)
                {
                    continue;
                }

                pos = bestPos[i];
                // Assigning item inside the text also sets the out value for the winning goal.
                LastFar += ", best " + (item = list[i].Item) + " " + Mathf.Sqrt(bestSq[i]).ToString("F0") + " m away";
                return true;
            }

            return false;
        }

        // The largest solid collider of an object.
        internal static Collider Biggest(GameObject g)
        {
            Collider best = null;
            var bestSize = -1f;
            foreach (var c in g.GetComponentsInChildren<Collider>())
            {
                if (c == null || c.isTrigger)
                {
                    continue;
                }

                var s = c.bounds.size.sqrMagnitude;
                if (s > bestSize)
                {
                    bestSize = s;
                    best = c;
                }
            }

            return best;
        }

        /// <summary>
        /// Classifies each instance once. On later scans a cached null, meaning not a source, is
        /// returned with no component checks. A breakable is a Destructible that is not also a
        /// tree, log or rock.
        /// </summary>
        private static FarmSourceCache Source(ZNetView v)
        {
            int id = v.GetInstanceID();
            if (Known.TryGetValue(id, out var cached))
            {
                return cached; // null = not a source; no re-check per scan
            }

            var go = v.gameObject;
            var tree = go.GetComponent<TreeBase>() != null;
            var log = go.GetComponent<TreeLog>() != null;
            var rock = go.GetComponent<MineRock5>() != null || go.GetComponent<MineRock>() != null;

            var breakable = !tree && !log && !rock && go.GetComponent<Destructible>() != null;
            // The whole map is cleared before this entry is added, so this entry survives. Objects
            // seen again are re-classified, and an existing FarmSourceCache on such an object has
            // its fields recomputed.
            if (Known.Count > 20000)
            {
                Known.Clear(); // growth guard: pieces come and go
            }

            if (!tree && !log && !rock && !breakable)
            {
                Known[id] = null;
                return null;
            }

            var fsc = go.GetComponent<FarmSourceCache>();
            if (fsc == null)
            {
                fsc = go.AddComponent<FarmSourceCache>();
            }

            fsc.Collider = Biggest(go);
            fsc.IsTree = tree;
            fsc.PrefabName = Utils.GetPrefabName(go);
            fsc.MinTier = MinTier(go);
            fsc.Young = !log && !rock && TamingRules.IsYoungGrowth(fsc.PrefabName);
            // The height of the largest collider, or 0 when there is none, goes into the tier
            // decision.
            fsc.Tier = TamingRules.Tier(log, rock, tree,
                fsc.Collider != null ? fsc.Collider.bounds.size.y : 0f, MinOtherHeight);
            Known[id] = fsc;
            return fsc;
        }

        // The closest live hit area of a rock, or null - callers fall back to the prefab collider.
        internal static Collider LiveArea(GameObject source, Vector3 from)
        {
            var rock = source != null ? source.GetComponentInParent<MineRock5>() : null;
            if (rock == null || HitAreas == null)
            {
                return null;
            }

            var areas = HitAreas.GetValue(rock) as System.Collections.IList;
            if (areas == null)
            {
                return null;
            }

            Collider best = null;
            var bestDist = float.MaxValue;
            foreach (var area in areas)
            {
                if (area == null)
                {
                    continue;
                }

                var t = area.GetType();
                var c = AccessTools.Field(t, "m_collider")?.GetValue(area) as Collider;
                var hp = AccessTools.Field(t, "m_health") != null
                    ? (float)AccessTools.Field(t, "m_health").GetValue(area)
                    : 1f;

                if (c == null || !c.enabled || hp <= 0f)
                {
                    continue;
                }

                var d = (c.bounds.center - from).sqrMagnitude;
                if (d >= bestDist)
                {
                    continue;
                }

                bestDist = d;
                best = c;
            }

            return best;
        }

        /// <summary>
        /// Prefix returns false to skip the original UpdateAI, and sets __result true whenever one
        /// of its steps handled the tick.
        /// </summary>
        internal static class Steer
        {
            // Runs before MonsterAI.UpdateAI: combat, hold, return and farming steps each
            // take over the troll when they handle the tick.
            internal static bool Prefix(MonsterAI __instance, float dt, ref bool __result)
            {
                if (__instance == null)
                {
                    return true;
                }

                var view = __instance.GetComponent<ZNetView>();
                // Only the peer that owns the troll steers it; every other peer runs the original
                // UpdateAI.
                if (view == null || !view.IsValid() || !view.IsOwner())
                {
                    return true;
                }

                // Slam, rage and chase run in that order, and the first one that handles the tick
                // stops the rest.
                var slam = __instance.GetComponent<TrollSlam>();
                if (slam != null && slam.Step(__instance))
                {
                    __result = true;
                    return false;
                }

                var rage = __instance.GetComponent<TrollRage>();
                if (rage != null && rage.Step(__instance, dt))
                {
                    __result = true;
                    return false;
                }

                var chase = __instance.GetComponent<TrollChase>();
                if (chase != null && chase.Step(__instance, dt))
                {
                    __result = true;
                    return false;
                }

                // A farmer that ignores the fight and has no forced target drops its target.
                var slave = __instance.GetComponent<Character>();
                if (TrollCounter.Ignoring(slave)
                    && !TrollGuard.HasForced(slave)
                    && __instance.GetComponent<TrollFarmer>() != null)
                {
                    TrollGuard.ClearTarget(__instance);
                }

                // Keep runs on every tick that gets past the combat steps, whether or not the
                // troll is a farmer.
                TrollGuard.Keep(__instance);

                // A held troll stays put.
                if (Features.Trolls.Home.Infrastructure.TrollHold.Holds(__instance))
                {
                    __instance.StopMoving();
                    __result = true;
                    return false;
                }

                var back = __instance.GetComponent<Features.Trolls.Home.Infrastructure.TrollReturn>();
                if (back != null && back.Step(__instance, dt))
                {
                    __result = true;
                    return false;
                }

                // Trolls that are not farmers fall back to the original AI.
                var farmer = __instance.GetComponent<TrollFarmer>();
                if (farmer == null)
                {
                    return true;
                }

                view = __instance.GetComponent<ZNetView>();
                // The view is read and checked again after the hold, return and guard steps and
                // before farming runs.
                if (view == null || !view.IsValid() || !view.IsOwner())
                {
                    return true;
                }

                // When the farmer does not handle the tick, __result is left unchanged and the
                // original UpdateAI runs.
                var handled = farmer.Step(__instance, dt);
                if (handled)
                {
                    __result = true;
                }

                return !handled;
            }
        }
    }

    // What is known about one farm source, kept on its object.
    internal sealed class FarmSourceCache : MonoBehaviour
    {
        /// <summary>
        /// Holds the result of Biggest; it can be null, and Gather drops such sources.
        /// </summary>
        internal Collider Collider;
        internal bool IsTree;
        internal int MinTier;
        internal bool Young;

        // Whether the object yields an item is answered once per item.
        private readonly Dictionary<string, bool> _yields = new Dictionary<string, bool>();

        /// <summary>
        /// The first query for an item runs the recursive TrollFarming.Yields on this object, and
        /// later queries read the stored answer.
        /// </summary>
        internal bool Yields(string item)
        {
            if (!_yields.TryGetValue(item, out var v))
            {
                v = TrollFarming.Yields(gameObject, item);
                _yields[item] = v;
            }

            return v;
        }

        /// <summary>
        /// Stays -1 until Source computes it, and FindIn counts -1 as too small.
        /// </summary>
        internal int Tier = -1;
        internal string PrefabName = "";
    }
}

/*
 * Builds, finds, fills and takes down depot structures (a frame plus marked chests) around a
 * troll's bed. Plan gathers facts about each of the bed's marked chests, lets DepotPlanner choose
 * one, and reserves it; otherwise it builds. Unload moves every backpack item into the nearest
 * chest with room and builds structures while the unload pipeline asks for it. A static
 * reservation map keyed by chest instance id is shared by Plan, Unload and RemoveIfEmpty. Harmony
 * postfixes on chest change and close call RemoveIfEmpty, which takes down an empty structure or
 * queues it for Tick to re-check.
 */
using System.Collections.Generic;
using HarmonyLib;
using JetBrains.Annotations;
using KydlCore.Common;
using KydlCore.Core;
using SteveTheTroll.Configuration;
using SteveTheTroll.Features.Trolls.Backpack.Application;
using SteveTheTroll.Features.Trolls.Backpack.Domain;
using SteveTheTroll.Features.Trolls.Taming.Infrastructure;
using UnityEngine;

namespace SteveTheTroll.Features.Trolls.Backpack.Infrastructure
{
    internal static class TrollDepot
    {
        // Depot chests are ordinary piece_chest instances marked on their ZDO, so a chest built by hand is never swept up.
        internal const string FlagKey = "stt_depot";
        /// <summary>
        /// Set on both frame and chest ZDOs and compared as a long against the bed owner; frames
        /// carry only this key, chests carry FlagKey too.
        /// </summary>
        internal const string OwnerKey = "stt_depot_owner";

        internal const float RingStep = 2f;
        internal const float Reach = 10f;
        internal const float MaxSlope = 0.15f;
        internal const float MaxSlopeLevelled = 2.5f;
        internal const float MaxSlopeRelaxed = 5f;
        internal const float MaxSlopeAsIs = 1f;
        internal const float ColumnMatch = 0.5f;
        internal const int Angles = 16;

        // How many new depots one unload may build.
        private const int MaxNewDepots = 6;

        // How far out from the bed a chest may sit and the depot still belongs to that bed.
        internal static float MinFromBed => ModSettings.DepotMinFromBed.Value;
        /// <summary>
        /// Keeps the ring at least 2 m wide even when the settings overlap, e.g. min 4 and max 3
        /// gives a max of 6.
        /// </summary>
        internal static float MaxFromBed => Mathf.Max(ModSettings.DepotMaxFromBed.Value, MinFromBed + 2f);
        /// <summary>
        /// Near filters by this radius around whatever point it is given, so the bed's whole ring
        /// plus a 15 m margin is covered.
        /// </summary>
        private static float SearchRadius => MaxFromBed + 15f;

        // ZNetScene keeps a live map of every network object near the player; only that map is scanned.
        private static readonly AccessTools.FieldRef<ZNetScene, Dictionary<ZDO, ZNetView>> Instances =
            AccessTools.FieldRefAccess<ZNetScene, Dictionary<ZDO, ZNetView>>("m_instances");

        /// <summary>
        /// Lazy iterator over the live scene map; nothing is scanned until the caller enumerates,
        /// and callers that keep results copy them into lists.
        /// </summary>
        internal static IEnumerable<ZNetView> Near([NotNull] Vector3 at, [NotNull] string prefab)
        {
            ZNetScene scene = ZNetScene.instance;
            Dictionary<ZDO, ZNetView> all = scene != null ? Instances(scene) : null;
            if (all == null)
                yield break;

            // Squared 3D distance is compared so no square root is needed; unlike Flat, height
            // counts here.
            float r2 = SearchRadius * SearchRadius;
            foreach (ZNetView view in all.Values)
            {
                if (view == null || !view.IsValid() || (view.transform.position - at).sqrMagnitude > r2)
                    continue;
                // The object's prefab name must equal the requested prefab exactly.
                if (Utils.GetPrefabName(view.gameObject) == prefab)
                    yield return view;
            }
        }

        // The chests of one bed: same owner, marked, and actually on its ring - so a chest a player built away from the bed
        // is never claimed.
        private static List<Container> Chests(Vector3 bed, long owner)
        {
            // A fresh list on each call, so Room can sort it without touching any shared state.
            var result = new List<Container>();
            foreach (ZNetView view in Near(bed, "piece_chest"))
            {
                ZDO zdo = view.GetZDO();
                // GetLong defaults to 0, so a chest without a stored owner only matches an owner
                // of 0.
                if (!zdo.GetBool(FlagKey) || zdo.GetLong(OwnerKey, 0L) != owner)
                    continue;
                // Chests sit offset from their frame's centre, so the ring is widened by
                // ChestSlack on both sides, e.g. min 4 and max 10 accept 2.5 to 11.5 m flat.
                if (!DepotRules.InRing(Flat(view.transform.position - bed), MinFromBed - ChestSlack,
                    MaxFromBed + ChestSlack))
                    continue;

                // A marked view without a Container is skipped.
                Container c = view.GetComponent<Container>();
                if (c != null) result.Add(c);
            }
            return result;
        }

        private const float ChestSlack = 1.5f;

        // How close another troll may stand to a chest before the chest counts as busy.
        private const float BusyRadius = 10f;

        /// <summary>
        /// Age limit of a reservation, in Time.time seconds; both Plan's check and RemoveIfEmpty
        /// use it.
        /// </summary>
        private const float ReserveSeconds = 90f;

        /// <summary>
        /// Parallel scratch lists: index i of PlanFacts describes PlanChests[i], which is how
        /// chosen.Chosen maps back to a chest.
        /// </summary>
        private static readonly List<Container> PlanChests = new List<Container>();
        private static readonly List<DepotCandidate> PlanFacts = new List<DepotCandidate>();

        internal static bool Plan([NotNull] Character troll, Vector3 bed, long owner, out Vector3 target)
        {
            // The bed is the fallback target if nothing else sets it.
            target = bed;
            PlanChests.Clear();
            PlanFacts.Clear();

            foreach (Container chest in Chests(bed, owner))
            {
                PlanChests.Add(chest);
                // Busy and reservation are only checked for a chest with an empty slot; a full
                // chest reports both as false.
                bool free = chest.GetInventory().HaveEmptySlot();
                PlanFacts.Add(new DepotCandidate(
                    free,
                    free && Busy(chest.transform.position, troll),
                    free && ReservedByOther(chest, troll),
                    Vector3.Distance(chest.transform.position, troll.transform.position)));
            }

            // When BuildNew is false, Chosen is an index into both lists.
            DepotPlan chosen = DepotPlanner.Choose(PlanFacts);
            int skipped = chosen.Skipped;
            if (chosen.BuildNew == false)
            {
                Container chest = PlanChests[chosen.Chosen];
                float distance = PlanFacts[chosen.Chosen].Distance;
                target = chest.transform.position;
                // Reserving before returning lets another troll planning next see this chest as
                // taken.
                Reserve(chest, troll);
                // Clearing drops the scratch references to scene objects.
                PlanChests.Clear();
                ModLog.Info($"TrollDepot: {TrollTaming.Tag(troll)} unloads at the depot chest " +
                            $"{distance:F1} m away" + (skipped > 0 ? $" ({skipped} chest(s) skipped: another troll there)" : ""));
                return true;
            }
            PlanChests.Clear();
            if (skipped > 0)
                ModLog.Info($"TrollDepot: {TrollTaming.Tag(troll)} - every depot with room has another troll at it " +
                            $"({skipped} chest(s)) - a new stack");
            // AvoidBusy makes Build pass the troll on, so OnStack skips stacks with another troll
            // by them.
            return Build(troll, bed, owner, out target, chosen.AvoidBusy);
        }

        // Another tamed troll is standing by the given spot.
        internal static bool Busy(Vector3 at, Character me)
        {
            // Only living, tamed trolls other than this one count.
            foreach (Character other in Character.GetAllCharacters())
            {
                if (other == null || other == me || other.IsDead() || !other.IsTamed())
                    continue;
                if (!TrollTaming.IsTroll(other))
                    continue;
                // Crowded is given the flat distance, so a troll on a level above or below still
                // counts.
                if (DepotRules.Crowded(Flat(other.transform.position - at), BusyRadius))
                    return true;
            }
            return false;
        }

        // Chest instance id -> (troll instance id, time the troll chose it).
        private static readonly Dictionary<int, KeyValuePair<int, float>> Reserved = new Dictionary<int, KeyValuePair<int, float>>();

        private static bool ReservedByOther(Container c, Character me)
        {
            // A hold only blocks when DepotRules sees a different holder whose reservation is
            // still within ReserveSeconds.
            return Reserved.TryGetValue(c.GetInstanceID(), out KeyValuePair<int, float> hold)
                && DepotRules.ReservedByOther(hold.Key, hold.Value, me.GetInstanceID(), Time.time, ReserveSeconds);
        }

        private static void Reserve(Container c, Character me)
        {
            // Past 100 entries every reservation is dropped at once, live ones included.
            if (Reserved.Count > 100)
                Reserved.Clear();
            // The latest troll to choose a chest replaces any earlier holder.
            Reserved[c.GetInstanceID()] = new KeyValuePair<int, float>(me.GetInstanceID(), Time.time);
        }

        internal static void ReserveForTest(Container c)
        {
            Reserved[c.GetInstanceID()] = new KeyValuePair<int, float>(-424242, Time.time);
        }

        // Drops every reservation this troll holds.
        private static void Release(Character me)
        {
            // Ids are collected first and removed afterwards, because removing from a Dictionary
            // while enumerating it throws.
            int mine = me.GetInstanceID();
            var drop = new List<int>();
            foreach (KeyValuePair<int, KeyValuePair<int, float>> hold in Reserved)
                if (hold.Value.Key == mine) drop.Add(hold.Key);
            foreach (int id in drop)
                Reserved.Remove(id);
        }

        /// <summary>
        /// One pipeline instance is shared by every unload.
        /// </summary>
        private static readonly UnloadPipeline Unloads = new UnloadPipeline(null);

        // Unload every backpack slot into the depot chests of this troll's bed, building new depots when all are full.
        // What cannot be placed stays in the backpack for the next trip.
        internal static int Unload(Character troll, Vector3 bed, long owner, out int left)
        {
            ZDO zdo = TrollTaming.Zdo(troll);
            var view = troll != null ? troll.GetComponent<ZNetView>() : null;
            // Only the client that owns the troll's network object counts as owned.
            bool owned = view != null && view.IsValid() && view.IsOwner();
            left = 0;
            // Room is given as true and built as 0, so this first call's answer turns on ownership
            // and the ZDO.
            OperationResponse<UnloadStep> gate = Unloads.Evaluate(new UnloadInput(owned, zdo != null, true, 0, MaxNewDepots));
            if (!gate.IsSuccess)
            {
                ModLog.Info($"TrollDepot: {TrollTaming.Tag(troll)} unload not done - {gate.Reason}");
                return 0;
            }
            int moved = 0;
            int built = 0;

            // Each of the four backpack slots is read, emptied as far as possible, and written
            // back.
            for (int slot = 0; slot < 4; slot++)
            {
                Inventory bp = BackpackStore.Read(zdo, slot);
                // The items are copied first because the loop removes them from bp.
                foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(bp.GetAllItems()))
                {
                    // Room re-scans the chests for each item, so chests built or filled a moment
                    // ago are seen.
                    Container room = Room(bed, owner, item, troll.transform.position);
                    UnloadStep next = Unloads.Evaluate(new UnloadInput(
                        owned, true, room != null, built,
                        MaxNewDepots)).Value;
                    // Each pass builds one structure, looks for room again and asks the pipeline
                    // again with the higher built count; a failed build ends the loop with Leave.
                    while (next == UnloadStep.BuildDepot)
                    {
                        if (!Build(troll, bed, owner, out _))
                        {
                            next = UnloadStep.Leave;
                            break;
                        }
                        built++;
                        room = Room(bed, owner, item, troll.transform.position);
                        next = Unloads.Evaluate(new UnloadInput(
                            owned, true, room != null, built,
                            MaxNewDepots)).Value;
                    }
                    // Any step other than Take keeps the item in the backpack and counts it as
                    // left.
                    if (next != UnloadStep.Take)
                    {
                        left++;
                        continue;
                    }

                    // A clone goes into the chest, then the original is removed from the backpack.
                    room.GetInventory().AddItem(item.Clone());
                    bp.RemoveItem(item);
                    moved++;
                }
                // The slot is written back even when nothing moved from it.
                BackpackStore.Write(zdo, slot, bp);
            }
            // Reservations are dropped after the unload so other trolls and the empty check no
            // longer see these chests as held.
            Release(troll);

            ModLog.Info($"TrollDepot: {TrollTaming.Tag(troll)} moved {moved} stack(s) into the depot, {left} left, {built} depot(s) built");
            return moved;
        }

        // The item's room - the nearest depot chest that is not in use, can take the item, and whose ownership this
        // client holds or can claim.
        private static Container Room(Vector3 bed, long owner, ItemDrop.ItemData item, Vector3 from)
        {
            List<Container> chests = Chests(bed, owner);
            // Nearest first, by squared 3D distance from the troll.
            chests.Sort((a, b) => (a.transform.position - from).sqrMagnitude.CompareTo((b.transform.position - from).sqrMagnitude));

            foreach (Container c in chests)
            {
                if (c.IsInUse() || !c.GetInventory().CanAddItem(item, -1))
                    continue;
                var view = c.GetComponent<ZNetView>();
                // A chest is only returned if this client owns it after the claim.
                if (!view.IsOwner())
                    view.ClaimOwnership();
                if (view.IsOwner())
                    return c;
            }
            return null;
        }

        // A new depot goes on top of an existing stack of this bed first, and only otherwise on a free spot on the ground.
        private static bool Build(Character troll, Vector3 bed, long owner, out Vector3 at, bool avoidBusy = false)
        {
            at = bed;

            Quaternion rot;
            bool fill = false;
            // The troll is passed only when busy stacks must be avoided; null makes OnStack accept
            // any stack.
            if (!OnStack(bed, owner, out at, out rot, avoidBusy ? troll : null))
            {
                // The ground search also reports whether the spot needs levelling.
                if (!DepotSpots.FindSpot(troll, bed, out at, out rot, out fill))
                {
                    ModLog.Warn($"TrollDepot: no spot for a troll depot near the bed at {bed:F0}");
                    return false;
                }
            }

            // Only a ground spot that asks for it is levelled before building.
            if (fill) DepotGround.Flatten(at, rot);

            // Place returns null when either prefab is missing.
            if (Place(at, rot, owner) == null)
                return false;

            ModLog.Info($"TrollDepot: depot built at {at:F1} ({DepotData.Chests.Length} chests) for {TrollTaming.Tag(troll)}");
            return true;
        }

        // One frame and its chests, all marked with the owner.
        internal static GameObject Place(Vector3 at, Quaternion rot, long owner)
        {
            // Both prefabs are looked up by name in the scene's prefab list.
            GameObject frame = ZNetScene.instance.GetPrefab("STT_TrollDepot");
            GameObject chest = ZNetScene.instance.GetPrefab("piece_chest");
            if (frame == null || chest == null)
            {
                ModLog.Warn($"TrollDepot: prefab missing (frame {frame != null}, chest {chest != null})");
                return null;
            }

            GameObject built = Object.Instantiate(frame, at, rot);
            // The frame gets only the owner; OnStack finds frames by prefab name and owner.
            built.GetComponent<ZNetView>().GetZDO().Set(OwnerKey, owner);

            foreach (DepotData.Part p in DepotData.Chests)
                Mark(Object.Instantiate(chest, at + rot * new Vector3(p.X, p.Y, p.Z), rot * Quaternion.Euler(0f, p.Yaw, 0f)), owner);

            return built;
        }

        // The next level goes on top of the nearest stack of this bed that is inside the ring and not yet full. Returns
        // false when the bed has no stack of its own yet, or every stack is full: only then is the ground used.
        private static bool OnStack(Vector3 bed, long owner, out Vector3 at, out Quaternion rot,
            [CanBeNull] Character avoidFor = null)
        {
            at = bed;
            rot = Quaternion.identity;
            // Every frame of this owner within the search radius of the bed.
            var mine = new List<ZNetView>();
            foreach (ZNetView view in Near(bed, "STT_TrollDepot"))
                if (view.GetZDO().GetLong(OwnerKey) == owner)
                    mine.Add(view);
            if (mine.Count == 0)
                return false;

            // Nearest frame first, by flat distance to the bed.
            mine.Sort((a, b) => Flat(a.transform.position - bed).CompareTo(Flat(b.transform.position - bed)));
            foreach (ZNetView stack in mine)
            {
                // Here the ring has no slack, unlike Chests.
                if (!DepotRules.InRing(Flat(stack.transform.position - bed), MinFromBed, MaxFromBed))
                    continue;
                if (avoidFor != null && Busy(stack.transform.position, avoidFor))
                    continue;
                // Counts the frames in this stack's column (within 0.5 m flat, itself included)
                // and finds the highest one.
                int level = 0;
                Transform top = null;
                foreach (ZNetView piece in mine)
                    if (Flat(piece.transform.position - stack.transform.position) <= 0.5f)
                    {
                        level++;
                        if (top == null || piece.transform.position.y > top.position.y)
                            top = piece.transform;
                    }
                // A column of five frames is full.
                if (level >= 5)
                    continue;
                // The next frame sits one frame height above the top one, turned the same way.
                at = top.position + Vector3.up * DepotPrefab.Height;
                rot = top.rotation;
                ModLog.Info($"TrollDepot: stacks level {level + 1} of 5 at {at:F1}");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Horizontal distance only, e.g. (3, 10, 4) gives 5.
        /// </summary>
        internal static float Flat(Vector3 v)
        {
            v.y = 0f;
            return v.magnitude;
        }

        // Empty -> the structure is removed (its chests first, the frame last). Only the structure the checked chest
        // belongs to is considered.
        internal static void RemoveIfEmpty(Container saved)
        {
            if (!ModSettings.DepotRemoveEmpty.Value || saved == null)
                return;

            var view = saved.GetComponent<ZNetView>();
            // Only a marked chest whose network object this client owns is checked.
            if (view == null || !view.IsValid() || !view.GetZDO().GetBool(FlagKey) || !view.IsOwner())
                return;

            // The owner comes from the chest, so only frames of the same owner are tried.
            long owner = view.GetZDO().GetLong(OwnerKey);
            // Both lists are taken once, since Near is lazy and is used in nested loops here.
            var all = new List<ZNetView>(Near(saved.transform.position, "piece_chest"));
            var frames = new List<ZNetView>(Near(saved.transform.position, "STT_TrollDepot"));
            foreach (ZNetView frame in frames)
            {
                if (frame.GetZDO().GetLong(OwnerKey) != owner)
                    continue;

                var chests = new List<Container>();
                bool matched = false;
                foreach (DepotData.Part p in DepotData.Chests)
                {
                    Vector3 at = frame.transform.position + frame.transform.rotation * new Vector3(p.X, p.Y, p.Z);
                    foreach (ZNetView candidate in all)
                    {
                        // A chest counts for a part if it is marked and within 0.6 m (0.36
                        // squared) of the part's spot.
                        if ((candidate.transform.position - at).sqrMagnitude > 0.36f || !candidate.GetZDO().GetBool(FlagKey))
                            continue;
                        Container c = candidate.GetComponent<Container>();
                        if (c == null)
                            continue;
                        chests.Add(c);
                        if (c == saved)
                            matched = true;
                        // Only the first matching chest per part is taken.
                        break;
                    }
                }
                // A frame that does not hold the checked chest is passed over.
                if (!matched)
                    continue;

                int empty = 0;
                bool inUse = false;
                bool reserved = false;
                foreach (Container c in chests)
                {
                    if (c.GetInventory().NrOfItems() == 0)
                        empty++;
                    if (c.IsInUse())
                        inUse = true;
                    // Any recent reservation counts here, including one held by the troll that is
                    // asking.
                    if (Reserved.TryGetValue(c.GetInstanceID(), out KeyValuePair<int, float> hold)
                        && Time.time - hold.Value < ReserveSeconds)
                        reserved = true;
                }

                // A frame with another level standing on it.
                bool frameAbove = false;
                // A frame in the same column more than 0.1 m higher is standing on this one.
                foreach (ZNetView support in frames)
                    if (support != frame
                        && Flat(support.transform.position - frame.transform.position) <= 0.5f
                        && support.transform.position.y > frame.transform.position.y + 0.1f)
                    {
                        frameAbove = true;
                    }

                if (!DepotRules.Dismantle(chests.Count, empty, inUse, reserved, frameAbove))
                {
                    // A structure that has to wait is queued for a re-check by Tick().
                    if (DepotRules.Lifecycle(chests.Count, empty, inUse, reserved, frameAbove) == DepotRules.Verdict.Wait)
                    {
                        // Retry is keyed by the chest's instance id; WaitingSince keeps the first
                        // wait time, so it grows across re-checks.
                        Retry[saved.GetInstanceID()] = saved;
                        if (!WaitingSince.ContainsKey(saved.GetInstanceID()))
                            WaitingSince[saved.GetInstanceID()] = new KeyValuePair<Container, float>(saved, Time.time);
                    }
                    ModLog.Verbose($"TrollDepot: structure at {frame.transform.position:F1} kept (chests {chests.Count}, empty {empty}, inUse {inUse}, reserved {reserved}, frameAbove {frameAbove})");
                    // Only the first frame that holds the chest is decided on.
                    return;
                }

                ModLog.Info($"TrollDepot: structure at {frame.transform.position:F1} is empty - removed ({chests.Count} chests + frame)");
                foreach (Container c in chests)
                    Remove(c.gameObject);
                Remove(frame.gameObject);
                return;
            }
        }

        // The longest any queued structure has been waited on.
        internal static float LongestWait()
        {
            // Unity's null check is true for a destroyed chest, which is how its entry is found.
            float longest = 0f;
            var gone = new List<int>();
            foreach (KeyValuePair<int, KeyValuePair<Container, float>> w in WaitingSince)
            {
                // A destroyed chest's entry is dropped here.
                if (w.Value.Key == null)
                {
                    gone.Add(w.Key);
                    continue;
                }
                longest = Mathf.Max(longest, Time.time - w.Value.Value);
            }
            foreach (int id in gone)
                WaitingSince.Remove(id);
            return longest;
        }

        // Structures still waiting to be re-checked, re-checked every few seconds.
        private static readonly Dictionary<int, Container> Retry = new Dictionary<int, Container>();
        // When each structure started waiting - Retry is cleared each tick, so that time is kept here.
        private static readonly Dictionary<int, KeyValuePair<Container, float>> WaitingSince =
            new Dictionary<int, KeyValuePair<Container, float>>();
        /// <summary>
        /// Time.time before which Tick does nothing.
        /// </summary>
        private static float _nextRetry;

        internal static void Tick()
        {
            if (Retry.Count == 0 || Time.time < _nextRetry)
                return;

            // Re-checks run at most every 5 seconds.
            _nextRetry = Time.time + 5f;
            // Copied and cleared first because RemoveIfEmpty adds to Retry again while the loop
            // runs.
            var queued = new List<Container>(Retry.Values);
            Retry.Clear();
            foreach (Container saved in queued)
            {
                if (saved == null)
                    continue;
                // A failure is logged so the other queued chests are still re-checked.
                try { RemoveIfEmpty(saved); } catch (System.Exception e) { ModLog.Warn($"TrollDepot: retry failed: {e.GetType().Name}: {e.Message}"); }
                // A structure that was not queued again has stopped waiting.
                if (!Retry.ContainsKey(saved.GetInstanceID()))
                    WaitingSince.Remove(saved.GetInstanceID());
            }
        }

        private static void Remove([CanBeNull] GameObject go)
        {
            var view = go.GetComponent<ZNetView>();
            if (view == null || !view.IsValid())
                return;

            // Ownership is claimed first so this client is the one destroying the object.
            view.ClaimOwnership();
            ZNetScene.instance.Destroy(go);
        }

        [HarmonyPatch(typeof(Container), nameof(Container.CheckForChanges))]
        internal static class EmptyCheck
        {
            /// <summary>
            /// Runs after each chest change check; exceptions are logged so the game's own call is
            /// not disturbed.
            /// </summary>
            internal static void Postfix(Container __instance) { try { RemoveIfEmpty(__instance); } catch (System.Exception e) { ModLog.Warn($"TrollDepot: empty check failed: {e.GetType().Name}: {e.Message}"); } }
        }

        [HarmonyPatch(typeof(Container), nameof(Container.SetInUse))]
        internal static class CloseCheck
        {
            internal static void Postfix(Container __instance, bool inUse)
            {
                // Only closing a chest triggers the check.
                if (inUse)
                    return;
                try { RemoveIfEmpty(__instance); } catch (System.Exception e) { ModLog.Warn($"TrollDepot: close check failed: {e.GetType().Name}: {e.Message}"); }
            }
        }

        // The depot flags are re-applied whenever a marked chest is loaded.
        [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Awake))]
        internal static class ChestFlags
        {
            /// <summary>
            /// WearNTear.Awake runs for every building piece; only those with the depot flag get
            /// Apply.
            /// </summary>
            internal static void Postfix(WearNTear __instance)
            {
                var view = __instance.GetComponent<ZNetView>();
                if (view == null || !view.IsValid() || !view.GetZDO().GetBool(FlagKey))
                    return;
                Apply(__instance.gameObject);
            }
        }

        // Marks a chest as part of this owner's depot.
        private static void Mark(GameObject chest, long owner)
        {
            ZDO zdo = chest.GetComponent<ZNetView>().GetZDO();
            zdo.Set(FlagKey, true);
            zdo.Set(OwnerKey, owner);
            // The chest's creator is set to the same owner value.
            zdo.Set(ZDOVars.s_creator, owner);
            Apply(chest);
        }

        internal static void Apply(GameObject chest)
        {
            // With m_noSupportWear the chest takes no wear from lacking support, and
            // m_canBeRemoved false stops it being taken down as a piece.
            var wet = chest.GetComponent<WearNTear>();
            if (wet != null)
                wet.m_noSupportWear = true;

            var piece = chest.GetComponent<Piece>();
            if (piece != null)
                piece.m_canBeRemoved = false;
        }

        // The marked chests that belong to the given frame.
        internal static List<Container> ChestsOf(GameObject frame)
        {
            // A null frame gives an empty list.
            var result = new List<Container>();
            if (frame == null)
                return result;

            foreach (DepotData.Part p in DepotData.Chests)
            {
                Vector3 at = frame.transform.position + frame.transform.rotation * new Vector3(p.X, p.Y, p.Z);
                foreach (ZNetView view in Near(frame.transform.position, "piece_chest"))
                {
                    // Same 0.6 m match as RemoveIfEmpty; Near is called again for each part.
                    if ((view.transform.position - at).sqrMagnitude > 0.36f || !view.GetZDO().GetBool(FlagKey))
                        continue;
                    Container c = view.GetComponent<Container>();
                    if (c != null && !result.Contains(c))
                    {
                        result.Add(c);
                        // The search for a part stops only once a chest not already in the list is
                        // added.
                        break;
                    }
                }
            }
            return result;
        }
    }
}

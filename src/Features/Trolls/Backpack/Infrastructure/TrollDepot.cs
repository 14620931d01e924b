using System.Collections.Generic;
using HarmonyLib;
using KydlCore.Common;
using KydlCore.Core;
using SteveTheTroll.Configuration;
using SteveTheTroll.Features.Hubs.Infrastructure;
using SteveTheTroll.Features.Trolls.Backpack.Application;
using SteveTheTroll.Features.Trolls.Backpack.Domain;
using SteveTheTroll.Features.Trolls.Taming.Infrastructure;
using UnityEngine;

namespace SteveTheTroll.Features.Trolls.Backpack.Infrastructure
{
    /// <summary>
    /// The trolls' shared storage. When a troll is full it fills the depot
    /// next to its bed and comes back empty.
    ///
    /// The depot is a frame with ordinary chests on it. The chests are what
    /// hold the items and what you open, so a troll's load is in vanilla
    /// chests you can see and sort through. It is keyed to an owner and found
    /// around the troll's bed.
    ///
    /// The pieces are real prefabs, so the game saves and loads them and their
    /// contents.
    ///
    /// Does nothing unless STT_TrollDepot and piece_chest are loaded.
    /// </summary>
    internal static class TrollDepot
    {
        internal const string FlagKey = "stt_depot";
        internal const string OwnerKey = "stt_depot_owner";

        internal const float RingStep = 2f;
        internal const float Reach = 10f;
        internal const float MaxSlope = 0.15f;
        internal const float MaxSlopeLevelled = 2.5f;
        internal const float MaxSlopeRelaxed = 5f;
        internal const float MaxSlopeAsIs = 1f;
        // Frames closer than this horizontally form one stack column.
        internal const float ColumnMatch = 0.5f;
        internal const int Angles = 16;
        private const int MaxNewDepots = 6;
        // A near miss: the chest positions are checked against the ring with this much slack.
        private const float ChestSlack = 1.5f;
        // Another troll within this distance of a chest makes it busy.
        private const float BusyRadius = 10f;
        private const float ReserveSeconds = 90f;
        // When the retry list is next polled.
        private static float _nextRetry;
        // A hub within this distance of the anchor counts as sitting on the bed's slot.
        private const float HubAnchorMetres = 1f;
        /// <summary>
        /// Reads ZNetScene's private instance map, so Near walks the views already loaded instead
        /// of searching the scene.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZNetScene, Dictionary<ZDO, ZNetView>> Instances =
            AccessTools.FieldRefAccess<ZNetScene, Dictionary<ZDO, ZNetView>>("m_instances");

        // For the depot Plan hands a troll: the chests and their facts, built at
        // the same time.
        private static readonly List<Container> PlanChests = new List<Container>();
        private static readonly List<DepotCandidate> PlanFacts = new List<DepotCandidate>();
        private static readonly UnloadPipeline Unloads = new UnloadPipeline(null);

        // Which troll is heading to a chest, checked by the others.
        private static readonly Dictionary<int, KeyValuePair<int, float>> Reserved = new Dictionary<int, KeyValuePair<int, float>>();

        // The depot's ring around its bed, from the settings.
        internal static float MinFromBed { get { return ModSettings.DepotMinFromBed.Value; } }
        /// <summary>
        /// Keeps the ring at least 2 m wide: a min of 6 and a max setting of 5 give 8.
        /// </summary>
        internal static float MaxFromBed { get { return Mathf.Max(ModSettings.DepotMaxFromBed.Value, MinFromBed + 2f); } }
        private static float SearchRadius { get { return MaxFromBed + 15f + 15.5f; } }

        // The metres a hub takes off a depot's outer edge, because the depot would sit across it
        // otherwise.
        internal static float AnchorOuter(Vector3 anchor)
        {
            foreach (HubInfo hub in HubRegistry.All(false))
                if (Flat(hub.Pos - anchor) < HubAnchorMetres) return 15.5f;
            return 0f;
        }

        internal static float MinFrom(Vector3 anchor) { return DepotRules.FromEdge(MinFromBed, AnchorOuter(anchor)); }
        internal static float MaxFrom(Vector3 anchor) { return DepotRules.FromEdge(MaxFromBed, AnchorOuter(anchor)); }

        /// <summary>
        /// Live ZNetViews of a prefab near a position, from the game's own
        /// instance registry.
        /// </summary>
        internal static IEnumerable<ZNetView> Near(Vector3 at, string prefab)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) yield break;
            Dictionary<ZDO, ZNetView> instances = Instances(scene);
            if (instances == null) yield break;
            float r2 = SearchRadius * SearchRadius;
            // The ZDO position is checked first with 4 m of slack, then the live transform with
            // the exact radius. With a max of 10 m, SearchRadius is 40.5 m and the coarse radius
            // 44.5 m.
            float coarse2 = (SearchRadius + 4f) * (SearchRadius + 4f);
            int hash = prefab.GetStableHashCode();
            foreach (KeyValuePair<ZDO, ZNetView> kv in instances)
            {
                if (kv.Key.GetPrefab() != hash) continue;
                if ((kv.Key.GetPosition() - at).sqrMagnitude > coarse2) continue;
                ZNetView view = kv.Value;
                // The view may have been destroyed or have lost its ZDO.
                if (view == null || !view.IsValid()) continue;
                if ((view.transform.position - at).sqrMagnitude > r2) continue;
                yield return view;
            }
        }

        private static List<Container> Chests(Vector3 bed, long owner)
        {
            List<Container> result = new List<Container>();
            float max = MaxFrom(bed);
            foreach (ZNetView v in Near(bed, DepotData.ChestPrefab))
            {
                ZDO z = v.GetZDO();
                if (!z.GetBool(FlagKey)) continue;
                // A chest without the owner key reads as owner 0.
                if (z.GetLong(OwnerKey, 0L) != owner) continue;
                // The ring is widened by ChestSlack on both sides, since chests sit off the
                // frame's centre. A ring of 4 to 10 m accepts chests from 2.5 to 11.5 m.
                if (!DepotRules.InRing(Flat(v.transform.position - bed), MinFromBed - ChestSlack, max + ChestSlack)) continue;
                Container c = v.GetComponent<Container>();
                if (c != null) result.Add(c);
            }
            return result;
        }

        /// <summary>
        /// Where a troll may leave its load: the chest the planner picks among
        /// the depot chests, skipping those other trolls are at or have
        /// reserved. When no chest is usable a new depot is built instead.
        /// </summary>
        internal static bool Plan(Character troll, Vector3 bed, long owner, out Vector3 target)
        {
            target = bed;
            // PlanChests and PlanFacts are filled side by side, so the index Choose returns into
            // the facts also picks the chest. Both are cleared again before returning so no
            // Container stays referenced.
            PlanChests.Clear();
            PlanFacts.Clear();
            int detours = 0;
            foreach (Container c in Chests(bed, owner))
            {
                PlanChests.Add(c);
                bool free = c.GetInventory().HaveEmptySlot();
                bool busy = free && Busy(c.transform.position, troll);
                bool reserved = free && ReservedByOther(c, troll);
                // Busy, reserved and reachability are checked only for chests with room. A full
                // chest counts as reachable, so it never adds a detour, and the path search is
                // skipped for chests already ruled out.
                bool reachable = !free || busy || reserved
                    || DepotSpots.CanReach(troll, c.transform.position);
                if (!reachable) detours++;
                PlanFacts.Add(new DepotCandidate(free, busy, reserved,
                    Vector3.Distance(c.transform.position, troll.transform.position), reachable));
            }
            DepotPlan plan = DepotPlanner.Choose(PlanFacts);
            int skipped = plan.Skipped;

            if (!plan.BuildNew)
            {
                Container target0 = PlanChests[plan.Chosen];
                float free0 = PlanFacts[plan.Chosen].Distance;
                bool reach = PlanFacts[plan.Chosen].Reachable;
                target = target0.transform.position;
                // Other trolls planning within ReserveSeconds (90 s) skip this chest; the
                // reserving troll does not.
                Reserve(target0, troll);
                PlanChests.Clear();
                ModLog.Info($"TrollDepot: {TrollTaming.Tag(troll)} unloads at the depot chest {free0:F1} m away"
                    + (skipped > 0 ? $" ({skipped} chest(s) skipped: another troll there)" : "")
                    + (detours > 0 ? $" ({detours} chest(s) with room have no path for the troll"
                        + (reach ? "" : " - this one has none either, walking there anyway") + ")" : ""));
                return true;
            }
            PlanChests.Clear();
            if (skipped > 0)
                ModLog.Info($"TrollDepot: {TrollTaming.Tag(troll)} - every depot with room has another troll at it ({skipped} chest(s)) - a new stack");
            // With AvoidBusy the troll is passed on, so OnStack skips columns where another troll
            // is working.
            return Build(troll, bed, owner, out target, plan.AvoidBusy);
        }

        /// <summary>Whether another tamed troll is working at this spot.</summary>
        internal static bool Busy(Vector3 at, Character me)
        {
            foreach (Character ch in Character.GetAllCharacters())
            {
                // Unity null check; self, dead and untamed characters never make a spot busy.
                if (ch == null || ch == me || ch.IsDead() || !ch.IsTamed()) continue;
                if (!TrollTaming.IsTroll(ch)) continue;
                if (DepotRules.Crowded(Flat(ch.transform.position - at), BusyRadius)) return true;
            }
            return false;
        }

        private static bool ReservedByOther(Container c, Character me)
        {
            KeyValuePair<int, float> r;
            return Reserved.TryGetValue(c.GetInstanceID(), out r) && DepotRules.ReservedByOther(r.Key, r.Value, me.GetInstanceID(), Time.time, ReserveSeconds);
        }

        private static void Reserve(Container c, Character me)
        {
            // Entries leave only through Release. Past 100, the whole table is cleared, live
            // reservations included.
            if (Reserved.Count > 100) Reserved.Clear();
            // Unity instance ids last one session, so reservations are neither saved nor shared
            // between game instances.
            Reserved[c.GetInstanceID()] = new KeyValuePair<int, float>(me.GetInstanceID(), Time.time);
        }
        internal static void ReserveForTest(Container c) { Reserved[c.GetInstanceID()] = new KeyValuePair<int, float>(-424242, Time.time); }
        private static void Release(Character me)
        {
            int id = me.GetInstanceID();
            List<int> mine = new List<int>();
            foreach (KeyValuePair<int, KeyValuePair<int, float>> kv in Reserved)
                if (kv.Value.Key == id) mine.Add(kv.Key);
            foreach (int k in mine) Reserved.Remove(k);
        }

        /// <summary>
        /// Empties the troll's backpack bags into the depot, nearest chest
        /// first, building new depots when the existing ones are full, and
        /// removes the items from the bags.
        ///
        /// Returns how many stacks moved.
        /// </summary>
        internal static int Unload(Character troll, Vector3 bed, long owner, out int left)
        {
            ZDO bag = TrollTaming.Zdo(troll);
            ZNetView view = troll != null ? troll.GetComponent<ZNetView>() : null;
            bool mine = view != null && view.IsValid() && view.IsOwner();
            left = 0;
            // Checked once up front with a chest assumed and nothing built yet; a refusal logs its
            // reason and moves nothing.
            OperationResponse<UnloadStep> plan = Unloads.Evaluate(new UnloadInput(mine, bag != null, true, 0, MaxNewDepots));
            if (!plan.IsSuccess)
            {
                ModLog.Info($"TrollDepot: {TrollTaming.Tag(troll)} unload not done - " + plan.Reason);
                return 0;
            }
            long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
            Vector3 from = troll.transform.position;
            List<Container> chests = SortedChests(bed, owner, from);
            int moved = 0;
            int built = 0;
            // Bag slots 0 to 3.
            for (int slot = 0; slot < 4; slot++)
            {
                Inventory inv = BackpackStore.Read(bag, slot);
                // Iterates a copy because RemoveItem changes the inventory during the loop.
                foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(inv.GetAllItems()))
                {
                    Container target = Room(chests, item);
                    UnloadStep step = Unloads.Evaluate(new UnloadInput(mine, true, target != null, built, MaxNewDepots)).Value;
                    // built goes into every evaluation together with MaxNewDepots (6), so the
                    // pipeline decides when building stops. A failed Build ends the loop for this
                    // item.
                    while (step == UnloadStep.BuildDepot)
                    {
                        Vector3 at;
                        if (!Build(troll, bed, owner, out at, avoidBusy: false)) { step = UnloadStep.Leave; break; }
                        built++;
                        // Re-read after each build so the new depot's chests can take the item.
                        chests = SortedChests(bed, owner, from);
                        target = Room(chests, item);
                        step = Unloads.Evaluate(new UnloadInput(mine, true, target != null, built, MaxNewDepots)).Value;
                    }
                    // An item with no chest and no new depot stays in the bag and is counted in
                    // left.
                    if (step != UnloadStep.Commit) { left++; continue; }
                    // The clone is added before the original leaves the bag, so the item is never
                    // in neither place.
                    target.GetInventory().AddItem(item.Clone());
                    inv.RemoveItem(item);
                    moved++;
                }
                // Written back for every bag, so a removed stack does not
                // survive to the next check.
                BackpackStore.Write(bag, slot, inv);
            }
            // Drops every chest this troll reserved, since its load is now placed.
            Release(troll);
            // Stopwatch ticks to milliseconds: 30000 ticks at a frequency of 10,000,000 give 3.0
            // ms.
            double ms = (System.Diagnostics.Stopwatch.GetTimestamp() - t0) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
            ModLog.Info($"TrollDepot: {TrollTaming.Tag(troll)} moved {moved} stack(s) into the depot, {left} left, {built} depot(s) built, {chests.Count} depot chest(s) in reach, took {ms:F1} ms");
            return moved;
        }

        /// <summary>Depot chests in reach, nearest first: where the troll should stand.</summary>
        private static List<Container> SortedChests(Vector3 bed, long owner, Vector3 from)
        {
            List<Container> chests = Chests(bed, owner);
            chests.Sort((a, b) =>
            {
                float da = (a.transform.position - from).sqrMagnitude;
                float db = (b.transform.position - from).sqrMagnitude;
                return da.CompareTo(db);
            });
            return chests;
        }

        /// <summary>
        /// The nearest chest with room for the item, and that THIS game instance
        /// owns (so the troll's change of the container is synced).
        ///
        /// CanAddItem(item, -1) checks the stack size too, so nothing is
        /// planned past it.
        /// </summary>
        private static Container Room(List<Container> sorted, ItemDrop.ItemData item)
        {
            foreach (Container c in sorted)
            {
                // Skips chests a player has open.
                if (c == null || c.IsInUse()) continue;
                if (!c.GetInventory().CanAddItem(item, -1)) continue;
                ZNetView v = c.GetComponent<ZNetView>();
                // Ownership is claimed and then checked again; a chest whose claim has not taken
                // effect is passed over.
                if (!v.IsOwner()) v.ClaimOwnership();
                if (v.IsOwner()) return c;
            }
            return null;
        }

        /// <summary>
        /// Builds a new depot: on top of one of the owner's existing stacks
        /// where there is room, otherwise on a free spot near the bed.
        /// </summary>
        private static bool Build(Character troll, Vector3 bed, long owner, out Vector3 at, bool avoidBusy = false)
        {
            at = bed;
            Quaternion rot;
            bool flatten = false;
            // Stacking on an existing column is tried first. Only FindSpot can ask for the ground
            // to be flattened.
            if (!OnStack(bed, owner, out at, out rot, avoidFor: avoidBusy ? troll : null)
                && !DepotSpots.FindSpot(troll, bed, out at, out rot, out flatten))
            {
                ModLog.Warn("TrollDepot: no spot for a troll depot near the bed at " + bed.ToString("F0"));
                return false;
            }
            if (flatten)
            {
                DepotGround.Flatten(at, rot);
            }
            int alreadyThere = 0;
            // Saved depot chests of this owner at the spot that are not loaded.
            List<ZDO> empty = new List<ZDO>();
            int prefabIndex = 0; int prefabLoops = 0;
            // GetAllZDOsWithPrefabIterative returns false until it has gone through every saved
            // piece_chest, adding them to the list as it goes; the 10000-pass cap ends the loop
            // even if it never reports done.
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(DepotData.ChestPrefab, empty, ref prefabIndex) && prefabLoops++ < 10000) { }
            foreach (ZDO z in empty)
            {
                if (!z.GetBool(FlagKey) || z.GetLong(OwnerKey, 0L) != owner) continue;
                // MaxSlopeLevelled is used here as a distance: only saved chests within 2.5 m
                // horizontally of the new spot count as already there.
                if (Flat(z.GetPosition() - at) >= MaxSlopeLevelled) continue;
                // Chests that are loaded were already seen through Near, so only saved chests with
                // no live instance are counted here; the build goes ahead either way.
                if (ZNetScene.instance.FindInstance(z) != null) continue;
                alreadyThere++;
            }
            if (alreadyThere > 0)
                ModLog.Warn($"TrollDepot: {TrollTaming.Tag(troll)} builds a depot at {at:F1} although {alreadyThere} depot chest(s) of this owner already exist there as saved objects that are not loaded (the player is too far) - a DUPLICATE, the old chests keep their items");
            if (Place(at, rot, owner) == null) return false;
            ModLog.Info($"TrollDepot: depot built at {at:F1} ({DepotData.Chests.Length} chests) for {TrollTaming.Tag(troll)}");
            return true;
        }

        /// <summary>
        /// Frame + chests, each instantiated like a built piece, so they are
        /// real, hit-able and saved.
        /// </summary>
        internal static GameObject Place(Vector3 at, Quaternion rot, long owner)
        {
            GameObject frameGo = ZNetScene.instance.GetPrefab(DepotPrefab.Name);
            GameObject chestGo = ZNetScene.instance.GetPrefab(DepotData.ChestPrefab);
            if (frameGo == null || chestGo == null)
            {
                ModLog.Warn($"TrollDepot: prefab missing (frame {frameGo != null}, chest {chestGo != null})");
                return null;
            }
            GameObject frame = Object.Instantiate(frameGo, at, rot);
            // The frame gets only the owner key. The flag, creator and protections are set on the
            // chests in Mark.
            frame.GetComponent<ZNetView>().GetZDO().Set(OwnerKey, owner);
            foreach (DepotData.Part p in DepotData.Chests)
            {
                // Each slot offset is turned by the frame's rotation, and the chest's yaw is added
                // to it.
                Mark(Object.Instantiate(chestGo, at + rot * new Vector3(p.X, p.Y, p.Z),
                    rot * Quaternion.Euler(0f, p.Yaw, 0f)), owner);
            }
            return frame;
        }

        /// <summary>Chests belonging to a frame, for when it is dismantled.</summary>
        internal static List<Container> ChestsOf(GameObject frame)
        {
            List<Container> result = new List<Container>();
            if (frame == null) return result;
            foreach (DepotData.Part p in DepotData.Chests)
            {
                Vector3 expected = frame.transform.position + frame.transform.rotation * new Vector3(p.X, p.Y, p.Z);
                foreach (ZNetView v in Near(frame.transform.position, DepotData.ChestPrefab))
                {
                    // 0.36 is 0.6 m squared: a chest within 0.6 m of a slot fills it.
                    if ((v.transform.position - expected).sqrMagnitude > 0.36f) continue;
                    if (!v.GetZDO().GetBool(FlagKey)) continue;
                    Container c = v.GetComponent<Container>();
                    // One chest per slot; Contains keeps a chest from filling two slots.
                    if (c != null && !result.Contains(c)) { result.Add(c); break; }
                }
            }
            return result;
        }

        private static void Mark(GameObject chest, long owner)
        {
            ZDO z = chest.GetComponent<ZNetView>().GetZDO();
            z.Set(FlagKey, true);
            z.Set(OwnerKey, owner);
            // Makes the game's own removal checks (IsCreator) accept the
            // owner even though no player placed this object.
            z.Set(ZDOVars.s_creator, owner);
            Apply(chest);
        }

        /// <summary>Keeps a depot from vanishing: on support loss and from player removal.</summary>
        internal static void Apply(GameObject chest)
        {
            WearNTear wnt = chest.GetComponent<WearNTear>();
            if (wnt != null) wnt.m_noSupportWear = true;
            Piece piece = chest.GetComponent<Piece>();
            // Players cannot deconstruct the piece with the hammer; depots go through
            // RemoveIfEmpty.
            if (piece != null) piece.m_canBeRemoved = false;
        }

        /// <summary>
        /// Where a new depot of an owner's cluster belongs: on top of the
        /// highest frame of a column in the bed's ring, as long as the column
        /// has fewer than five levels.
        /// </summary>
        private static bool OnStack(Vector3 bed, long owner, out Vector3 at, out Quaternion rot, Character avoidFor = null)
        {
            at = bed; rot = Quaternion.identity;
            List<ZNetView> anchors = new List<ZNetView>();
            foreach (ZNetView v in Near(bed, DepotPrefab.Name))
            {
                if (v.GetZDO().GetLong(OwnerKey, 0L) != owner) continue;
                anchors.Add(v);
            }
            if (anchors.Count == 0) return false;
            // Nearest to the bed first, so the closest column that qualifies gets the new level.
            anchors.Sort((a, b) => Flat(a.transform.position - bed).CompareTo(Flat(b.transform.position - bed)));
            float min = MinFrom(bed), max = MaxFrom(bed);
            foreach (ZNetView anchor in anchors)
            {
                if (!DepotRules.InRing(Flat(anchor.transform.position - bed), min, max)) continue;
                if (avoidFor != null && Busy(anchor.transform.position, avoidFor)) continue;
                int onThis = 0;
                Transform highest = null;
                // The anchor is within ColumnMatch of itself, so onThis is at least 1 and highest
                // is never null below.
                foreach (ZNetView cand in anchors)
                    if (Flat(cand.transform.position - anchor.transform.position) <= ColumnMatch)
                    {
                        onThis++;
                        if (highest == null || cand.transform.position.y > highest.position.y)
                            highest = cand.transform;
                    }
                int maxOnFrame = DepotData.MaxStack;
                // A column with levels 1 to 5 is full. With 4 frames, onThis is 4 and the new one
                // becomes level 5.
                if (onThis >= maxOnFrame) continue;
                // The new frame sits one DepotPrefab.Height above the top frame and takes its
                // rotation, so the chest slots line up.
                at = highest.position + Vector3.up * DepotPrefab.Height;
                rot = highest.rotation;
                ModLog.Info($"TrollDepot: stacks level {onThis + 1} of {maxOnFrame} at {at:F1}");
                return true;
            }
            return false;
        }
        /// <summary>
        /// Horizontal distance only, so stacked frames measure the same as those on the ground.
        /// </summary>
        internal static float Flat(Vector3 v) { v.y = 0f; return v.magnitude; }

        /// <summary>
        /// Dismantles the whole depot structure a chest belongs to when the
        /// rules say it is empty: its chests go, the frame goes, and a troll
        /// that wants a depot again builds a fresh one. A structure that has to
        /// wait is put on the retry list.
        ///
        /// Reached from the container hooks below.
        /// </summary>
        internal static void RemoveIfEmpty(Container saved)
        {
            if (!ModSettings.DepotRemoveEmpty.Value) return;
            if (saved == null) return;
            ZNetView mine = saved.GetComponent<ZNetView>();
            if (mine == null || !mine.IsValid()) return;
            if (!mine.GetZDO().GetBool(FlagKey)) return;
            // Only the instance that owns the chest's ZNetView judges removal, so one instance
            // decides for each structure.
            if (!mine.IsOwner()) return;
            long owner = mine.GetZDO().GetLong(OwnerKey);
            List<ZNetView> nearbyChests = new List<ZNetView>(Near(saved.transform.position, DepotData.ChestPrefab));
            List<ZNetView> nearbyFrames = new List<ZNetView>(Near(saved.transform.position, DepotPrefab.Name));
            foreach (ZNetView frame in nearbyFrames)
            {
                if (frame.GetZDO().GetLong(OwnerKey, 0L) != owner)
                {
                    continue;
                }
                // The depot's chests are the flagged ones at THIS frame's chest slots.
                List<Container> chests = new List<Container>();
                bool savedIncluded = false;
                foreach (DepotData.Part p in DepotData.Chests)
                {
                    Vector3 expected = frame.transform.position + frame.transform.rotation * new Vector3(p.X, p.Y, p.Z);
                    foreach (ZNetView cz in nearbyChests)
                    {
                        // Same 0.6 m slot match as ChestsOf.
                        if ((cz.transform.position - expected).sqrMagnitude > 0.36f) continue;
                        if (!cz.GetZDO().GetBool(FlagKey)) continue;
                        Container cv = cz.GetComponent<Container>();
                        if (cv == null) continue;
                        chests.Add(cv);
                        if (cv == saved) savedIncluded = true;
                        break;
                    }
                }
                if (!savedIncluded)
                {
                    continue;
                }
                int empty = 0;
                bool inUse = false;
                bool reserved = false;
                foreach (Container c in chests)
                {
                    if (c.GetInventory().NrOfItems() == 0) empty++;
                    if (c.IsInUse()) inUse = true;
                    KeyValuePair<int, float> r;
                    // Any live reservation counts here, including one held by the owning troll;
                    // Plan ignores a troll's own reservation.
                    if (Reserved.TryGetValue(c.GetInstanceID(), out r) && Time.time - r.Value < ReserveSeconds)
                        reserved = true;
                }
                // Whether another frame of the same column stands above this one.
                bool framedAbove = false;
                foreach (ZNetView other in nearbyFrames)
                {
                    if (other == frame) continue;
                    if (Flat(other.transform.position - frame.transform.position) > ColumnMatch) continue;
                    // The 0.1 m margin keeps frames at the same height out; only a frame clearly
                    // higher in the column counts.
                    if (other.transform.position.y > frame.transform.position.y + 0.1f)
                        framedAbove = true;
                }
                if (!DepotRules.Dismantle(chests.Count, empty, inUse, reserved, framedAbove))
                {
                    // A WAIT verdict is asked again from Tick.
                    if (DepotRules.Lifecycle(chests.Count, empty, inUse, reserved, framedAbove) == DepotRules.Verdict.Wait)
                    {
                        // Retry and WaitingSince are keyed by the chest's instance id.
                        // WaitingSince keeps only the first time, so LongestWait measures from
                        // when the wait began.
                        Retry[saved.GetInstanceID()] = saved;
                        if (!WaitingSince.ContainsKey(saved.GetInstanceID()))
                            WaitingSince[saved.GetInstanceID()] = new KeyValuePair<Container, float>(saved, Time.time);
                    }
                    ModLog.Verbose($"TrollDepot: structure at {frame.transform.position:F1} kept (chests {chests.Count}, empty {empty}, inUse {inUse}, reserved {reserved}, frameAbove {framedAbove})");
                    return;
                }
                ModLog.Info($"TrollDepot: structure at {frame.transform.position:F1} is empty - removed ({chests.Count} chests + frame)");
                // The chests go before their frame.
                foreach (Container c in chests)
                {
                    Remove(c.gameObject);
                }
                Remove(frame.gameObject);
                // Only the first frame whose slots hold this chest is judged, so one call removes
                // at most one structure.
                return;
            }
        }

        /// <summary>The longest-waiting structure's age in seconds (0 = none).</summary>
        internal static float LongestWait()
        {
            float longest = 0f;
            List<int> dead = new List<int>();
            foreach (KeyValuePair<int, KeyValuePair<Container, float>> kv in WaitingSince)
            {
                // Unity reports a destroyed chest as null; its entry is pruned here.
                if (kv.Value.Key == null) { dead.Add(kv.Key); continue; }
                longest = Mathf.Max(longest, Time.time - kv.Value.Value);
            }
            foreach (int k in dead) WaitingSince.Remove(k);
            return longest;
        }

        internal static void Tick()
        {
            // The waiting count is logged at most every 10 s.
            if (Retry.Count > 0 && ModLog.IsDue("TrollDepot.retry", 10d))
                ModLog.Every("TrollDepot.retry", 10d, $"TrollDepot: {Retry.Count} empty structure(s) waiting to be removed, next check in {Mathf.Max(0f, _nextRetry - Time.time):F1} s");
            if (Retry.Count == 0 || Time.time < _nextRetry) return;
            // Retries run at most every 5 s.
            _nextRetry = Time.time + 5f;
            // The batch is copied and Retry cleared first, because RemoveIfEmpty can put the same
            // chest back into Retry during the loop.
            List<Container> batch = new List<Container>(Retry.Values);
            Retry.Clear();
            foreach (Container c in batch)
            {
                if (c == null) continue;
                try { RemoveIfEmpty(c); }
                catch (System.Exception e) { ModLog.Warn($"TrollDepot: retry failed: {e.GetType().Name}: {e.Message}"); }
                // A chest that was not put back has stopped waiting, so its start time is dropped
                // too.
                if (!Retry.ContainsKey(c.GetInstanceID())) WaitingSince.Remove(c.GetInstanceID());
            }
        }

        private static void Remove(GameObject go)
        {
            ZNetView view = go.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return;
            // Ownership is claimed first so this instance can destroy the networked object.
            view.ClaimOwnership();
            ZNetScene.instance.Destroy(go);
        }

        // Chests whose structure had to wait before removal, retried from Tick.
        private static readonly Dictionary<int, Container> Retry = new Dictionary<int, Container>();
        private static readonly Dictionary<int, KeyValuePair<Container, float>> WaitingSince = new Dictionary<int, KeyValuePair<Container, float>>();

        /// Checks whether a depot chest became empty after its inventory changed.
        internal static class EmptyCheck
        {
            internal static void Postfix(Container __instance)
            {
                // Errors are logged, not thrown back into the game's container code.
                try { TrollDepot.RemoveIfEmpty(__instance); }
                catch (System.Exception e) { ModLog.Warn($"TrollDepot: empty check failed: {e.GetType().Name}: {e.Message}"); }
            }
        }

        /// <summary>
        /// Runs on every close, not only when something was taken.
        /// </summary>
        internal static class CloseCheck
        {
            internal static void Postfix(Container __instance, bool inUse)
            {
                // inUse false is a close.
                if (inUse) return;
                try { TrollDepot.RemoveIfEmpty(__instance); }
                catch (System.Exception e) { ModLog.Warn($"TrollDepot: close check failed: {e.GetType().Name}: {e.Message}"); }
            }
        }

        /// <summary>
        /// Re-applies the depot protections to a flagged depot piece when it
        /// loads.
        /// </summary>
        internal static class ChestFlags
        {
            internal static void Postfix(WearNTear __instance)
            {
                ZNetView v = __instance.GetComponent<ZNetView>();
                // Only flagged pieces, which are the chests, are protected again. The component
                // fields set in Apply are not kept in the ZDO, so each load needs them set again.
                if (v == null || !v.IsValid() || !v.GetZDO().GetBool(FlagKey)) return;
                Apply(__instance.gameObject);
            }
        }
    }
}

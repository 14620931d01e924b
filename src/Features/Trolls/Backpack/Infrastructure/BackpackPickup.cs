using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using HarmonyLib;
using KydlCore.Common;
using KydlCore.Core;
using SteveTheTroll.Configuration;
using SteveTheTroll.Features.Trolls.Backpack.Application;
using SteveTheTroll.Features.Trolls.Backpack.Domain;
using SteveTheTroll.Features.Trolls.Backpack.Execution;
using SteveTheTroll.Features.Trolls.Contracts;
using SteveTheTroll.Features.Trolls.Taming.Infrastructure;
using SteveTheTroll.Ui;
using UnityEngine;

namespace SteveTheTroll.Features.Trolls.Backpack.Infrastructure
{
    // Items on the ground within range of a troll go into one of its 4 chests. The troll does not walk to them.
    internal static class BackpackPickup
    {
        /// <summary>
        /// Adapts a troll's net view to the ownership check the executor expects; one instance is
        /// reused for every troll.
        /// </summary>
        private sealed class ViewOwnership : ITrollOwnership
        {
            internal ZNetView View;
            public bool IsValid => View != null && View.IsValid();
            public bool IsOwner => IsValid && View.IsOwner();
        }

        /// <summary>
        /// Time budget per tick in milliseconds; past it, no further troll starts and the current
        /// one stops taking.
        /// </summary>
        private const double BudgetMs = 6d;

        // The items the backpack takes are the ones the troll FINDS (the mod's scavenger list,
        // TrollFocus.PickupItems); an unlisted item on the ground is left alone. (pickable-check / owner-receiver /
        // reject-check are covered in PickupExecutor.)
        private static readonly HashSet<string> Allowed = new HashSet<string>(TrollFocus.PickupItems);
        private static readonly FieldInfo InstancesField = AccessTools.Field(typeof(ItemDrop), "s_instances");
        // Reused per Tick - rebuilt, never reallocated per frame.
        private static readonly List<Character> Trolls = new List<Character>();

        private static readonly List<Job> Jobs = new List<Job>();
        /// <summary>
        /// Caches the allowed-list answer per drop instance ID so the prefab name is looked up once
        /// per drop.
        /// </summary>
        private static readonly Dictionary<int, bool> AllowedDrop = new Dictionary<int, bool>();
        // Reused, reset per call, never reallocated.
        private static readonly Stopwatch Clock = new Stopwatch();
        private static readonly PickupPipeline Pipeline = new PickupPipeline(null);
        /// <summary>
        /// The executor calls back into RequestCurrent and TakeCurrent, which read the static
        /// fields set just before Execute.
        /// </summary>
        private static readonly PickupExecutor Executor = new PickupExecutor(RequestCurrent, TakeCurrent);
        private static readonly ViewOwnership TrollOwner = new ViewOwnership();

        /// <summary>
        /// Time at which the next tick may run; ticks run at most once a second.
        /// </summary>
        private static float _next;
        /// <summary>
        /// Shifts which troll goes first each tick, so under the budget the same trolls are not
        /// always cut off.
        /// </summary>
        private static int _rotate;
        // The current command's item and destination store - the delegates the executor fires, no per-item closures.
        private static ItemDrop _drop;
        private static ZDO _zdo;
        private static Container _store;
        private static int _chest;

        // The SERVER's view of the world (RequestOwn is push-invalidating).
        private static void RequestCurrent()
        {
            // Asks for ownership of the item on the ground; nothing happens when no current drop
            // is set.
            if (_drop != null) _drop.RequestOwn();
        }

        // The serialized per-troll chest write is the only persistent effect.
        private static bool TakeCurrent()
        {
            // The item is cloned into the first chest with room, and the drop is destroyed only
            // after that write succeeded, so a full backpack never loses the item.
            _chest = BackpackStore.TryAdd(_zdo, _drop.m_itemData, _store);
            if (_chest < 0) return false;
            ZNetScene.instance.Destroy(_drop.gameObject);
            return true;
        }


        // Returns how many items were taken this tick. One item at a time - several trolls taking from the same pile at
        // once was the duplication bug. Reads ItemDrop.s_instances (a downstream, unguarded vanilla surface -
        // the backpack's one signal open item). Tick is the decision:
        // pipeline (gates) then Executor.Execute (transaction mechanism - server request + chest write).
        internal static int Tick()
        {
            // Returns at once when the mod is off or less than a second has passed since the last
            // run.
            if (Time.time < _next || !ModSettings.On) return 0;
            _next = Time.time + 1f;

            Clock.Reset();
            Clock.Start();

            // ONE pass over all characters shared across all trolls this tick,
            // instead of a full scan per troll. Reused lists, cleared, no per-frame allocation.
            Trolls.Clear();
            Jobs.Clear();
            foreach (Character ch in Character.GetAllCharacters())
            {
                // Only living tamed trolls are gathered, in one pass over all characters for every
                // troll.
                if (ch == null || ch.IsDead() || !ch.IsTamed() || !TrollTaming.IsTroll(ch)) continue;
                Trolls.Add(ch);
            }

            foreach (Character troll in Trolls)
            {
                ZNetView vtroll = troll.GetComponent<ZNetView>();
                if (vtroll == null || !vtroll.IsValid()) continue;

                // Server only, an owned root object, and a store that is not being used. This
                // is the pipeline's decision, run for its gates (the same object the loose path runs).
                if (Pipeline.Evaluate(new PickupInput(
                    vtroll.IsOwner(),
                    vtroll.IsOwner() && BackpackStore.Busy(BackpackStore.Store(troll)),
                    vtroll.IsOwner() && BackpackStore.IsFullCached(vtroll.GetZDO()),
                    false, false, false)).Status != ResponseStatus.Success) continue;

                // The troll's position is taken once here and used for every range test below.
                Jobs.Add(new Job { Troll = troll, At = troll.transform.position });
            }
            if (Jobs.Count == 0) return 0;

            // The vanilla list of ground items is read through reflection; if the field is missing
            // or of another type nothing is picked up.
            var instances = InstancesField != null ? InstancesField.GetValue(null) as List<ItemDrop> : null;
            if (instances == null) return 0;
            float radius = ModSettings.PickupRange.Value;
            float r2 = radius * radius;
            // Resolving the prefab name is GC, so it is resolved once per drop, not once per troll, and remembered.
            if (AllowedDrop.Count > 6000) AllowedDrop.Clear();   // bounded
            foreach (ItemDrop drop in instances)
            {
                if (drop == null || drop.m_itemData == null) continue;
                Vector3 dp = drop.transform.position;
                bool? allowed = null; // resolved once per drop, only if something is near enough
                foreach (Job job in Jobs)
                {
                    if (!BackpackRules.InRange((dp - job.At).sqrMagnitude, r2)) continue;
                    if (!allowed.HasValue) allowed = IsAllowed(drop);
                    // An unlisted drop leaves the job loop at once, so no troll takes it.
                    if (!allowed.Value) break;
                    job.Near.Add(drop);
                }
            }

            int taken = 0;
            for (int k = 0; k < Jobs.Count; k++)
            {
                // For example with 3 jobs and _rotate 4, the order is jobs 1, 2, 0.
                Job job = Jobs[(k + _rotate) % Jobs.Count];
                if (Clock.Elapsed.TotalMilliseconds >= BudgetMs) break;   // bounded slice
                taken += Collect(job);
            }
            _rotate++;
            return taken;
        }

        private static bool IsAllowed(ItemDrop d)
        {
            int key = d.GetInstanceID();
            if (AllowedDrop.TryGetValue(key, out var ok)) return ok;
            ok = Allowed.Contains(Utils.GetPrefabName(d.gameObject));
            AllowedDrop[key] = ok;
            return ok;
        }

        private sealed class Job { internal Character Troll; internal Vector3 At;
            internal readonly List<ItemDrop> Near = new List<ItemDrop>(); }

        // One job = one troll, its slice of the system. Returns how many it took.
        private static int Collect(Job job)
        {
            Character troll = job.Troll;
            if (troll == null) return 0;
            ZNetView vtroll = troll.GetComponent<ZNetView>();
            var vt = TrollOwner;   // the reused holder - no per-troll allocation
            vt.View = vtroll;
            _store = BackpackStore.Store(troll);   // backpack state - unchanged within one troll
            // A troll without a valid view gets a null ZDO here.
            _zdo = vtroll != null && vtroll.IsValid() ? vtroll.GetZDO() : null;
            int taken = 0;

            foreach (ItemDrop drop in job.Near)
            {
                var vi = drop != null ? drop.GetComponent<ZNetView>() : null;
                bool hasTarget = vi != null && vi.IsValid();

                // The SERVER's view of the item + the TROLL (owner) are the pipeline's inputs.
                var input = new PickupInput(vt.IsOwner, BackpackStore.Busy(_store), false,
                    Clock.Elapsed.TotalMilliseconds >= BudgetMs, hasTarget, hasTarget && vi.IsOwner());
                var decision = Pipeline.Evaluate(input);
                // Any refusal stops this troll's whole batch, not only this item.
                if (decision.Status != ResponseStatus.Success) break;   // VERIFY/BOUND - stop (TakeCurrent alone could
                                                                        // destroy because the chest had room)

                string what = hasTarget ? drop.m_itemData.m_shared.m_name + " x" + drop.m_itemData.m_stack : "";
                _drop = drop;
                var exec = Executor.Execute(vt, decision.Value);
                _drop = null;
                // Actions other than Take, such as an ownership request, do not count and go on to
                // the next item.
                if (decision.Value != PickupAction.Take) continue;

                if (!exec.IsSuccess) { ModLog.Verbose("BackpackPickup: " + TrollTaming.Tag(troll) + " backpack has no room for " + what); break; }
                taken++;
                ModLog.Verbose("BackpackPickup: " + TrollTaming.Tag(troll) + " picked up " + what
                    + " into chest " + (_chest + 1));
            }

            // Clears the shared state so no later callback acts on this troll's chest.
            vt.View = null;
            _zdo = null;
            _store = null;
            return taken;
        }
    }
}

using System;
using System.Collections.Generic;
using HarmonyLib;
using KydlCore.Common;
using SteveTheTroll.Features.Trolls.Backpack.Domain;
using SteveTheTroll.Features.Trolls.Taming.Infrastructure;
using UnityEngine;

namespace SteveTheTroll.Features.Trolls.Backpack.Infrastructure
{
    // The backpack's chest SLOT RULES live in BackpackRules.Full (ChestCount/ChestPrefab names
    // stay here as the Valheim shape). One troll = ChestCount chests.
    internal static class BackpackStore
    {
        internal const int ChestCount = 4;
        private const string ChestPrefab = "piece_chest";
        private const string StoreName = "STT_BackpackStore";

        /// <summary>
        /// One ZDO key per chest; the order must match ChestCount and chest index 0 to 3.
        /// </summary>
        private static readonly int[] Keys =
        {
            "stt_bp0".GetStableHashCode(),
            "stt_bp1".GetStableHashCode(),
            "stt_bp2".GetStableHashCode(),
            "stt_bp3".GetStableHashCode(),
        };

        private static readonly AccessTools.FieldRef<Container, uint> LastRevision =
            AccessTools.FieldRefAccess<Container, uint>("m_lastRevision");
        private static readonly AccessTools.FieldRef<Container, bool> Loading =
            AccessTools.FieldRefAccess<Container, bool>("m_loading");
        private static readonly AccessTools.FieldRef<Container, bool> InUse =
            AccessTools.FieldRefAccess<Container, bool>("m_inUse");
        private static readonly AccessTools.FieldRef<Inventory, string> InvName =
            AccessTools.FieldRefAccess<Inventory, string>("m_name");
        private static readonly AccessTools.FieldRef<Container, Inventory> Inv =
            AccessTools.FieldRefAccess<Container, Inventory>("m_inventory");
        /// <summary>
        /// Container.Load bound through reflection; SelfCheck reports when it could not be found.
        /// </summary>
        private static readonly Func<Container, bool> LoadNow =
            AccessTools.MethodDelegate<Func<Container, bool>>(AccessTools.Method(typeof(Container), "Load"));

        /// <summary>
        /// Maps each troll's store container to the chest index it currently shows; only containers
        /// in this map are taken over by the Load and Save patches.
        /// </summary>
        private static readonly Dictionary<Container, int> Active = new Dictionary<Container, int>();
        // Fallback only - used when piece_chest is not in the ZNetScene (or has no Container). The real size is read
        // from the vanilla prefab below, so it always matches vanilla.
        private static int _w = 6, _h = 4;

        // Fail-loud gate - the delegate referenced in Read() is the brittle part; if this throws, the TROLL
        // PLUGIN is Fatal-blocked to Error at Awake instead of crashing at first chest read.
        internal static bool SelfCheck() => LoadNow != null;

        // The chest is exactly piece_chest, so read its size off it - then any change to that prefab is picked up
        // automatically. (Taken once, the first time the prefab is found.)
        private static void Size()
        {
            // Once a source chest is found the size is fixed; until then each call tries again,
            // keeping the 6 x 4 fallback.
            if (_source != null) return;
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(ChestPrefab) : null;
            _source = prefab != null ? prefab.GetComponent<Container>() : null;
            if (_source == null)
            {
                ModLog.Warn("BackpackStore: '" + ChestPrefab + "' has no Container - chests are "
                    + _w + " x " + _h);
                return;
            }
            _w = _source.m_width;
            _h = _source.m_height;
            _bkg = _source.m_bkg;
            ModLog.Info("BackpackStore: chest size from " + ChestPrefab + ": " + _w + " x " + _h);
        }
        // The chest's panel art, taken off the same prefab as its size - so it is vanilla's panel too. Null until Size() runs.
        private static Sprite _bkg;
        private static Container _source;   // the vanilla piece_chest, for its open/close effects

        internal static string Name(int i) => Loc.T("stevethetroll_backpack_chest", (i + 1).ToString());

        // One chest off the troll's own ZDO.
        internal static Inventory Read(ZDO zdo, int i)
        {
            Size();
            // Chests are always built at the current size, so a saved chest loads into that grid.
            var inv = new Inventory(Name(i), _bkg, _w, _h);   // the vanilla panel, so the open inventory matches
            var data = zdo?.GetByteArray(Keys[i]);
            if (data != null && data.Length != 0) inv.Load(new ZPackage(data));
            return inv;
        }

        internal static void Write(ZDO zdo, int i, Inventory inv)
        {
            var pkg = new ZPackage();
            inv.Save(pkg);
            // Every write clears the cached full answer, so pickup sees new room at once.
            zdo.Set(Keys[i], pkg.GetArray());
            ForgetFull(zdo);
        }

        // How full all the chests are together, as item/slot counts (the "carrying N/M" label, F3).
        internal static void Fill(ZDO zdo, out int used, out int slots)
        {
            used = 0;
            slots = 0;
            if (zdo == null) return;
            for (int i = 0; i < ChestCount; i++)
            {
                Inventory inv = Read(zdo, i);
                used += inv.NrOfItems();
                slots += inv.GetWidth() * inv.GetHeight();
            }
        }

        // A troll's backpack changes rarely, so a known answer is kept for a few seconds instead of reading every
        // chest again.
        private static readonly Dictionary<ZDOID, KeyValuePair<float, bool>> FullCache =
            new Dictionary<ZDOID, KeyValuePair<float, bool>>();

        internal static bool IsFullCached(ZDO zdo, float cacheSeconds = 5f)
        {
            if (zdo == null) return false;
            // A cached answer counts for cacheSeconds; for example one stored at 10.0 holds until
            // 15.0.
            if (FullCache.TryGetValue(zdo.m_uid, out var hit) && Time.time - hit.Key < cacheSeconds)
                return hit.Value;

            bool value = IsFull(zdo);
            // Past 200 trolls the whole cache is cleared rather than trimmed.
            if (FullCache.Count > 200) FullCache.Clear();   // bounded - a backpack lives as long as its troll
            FullCache[zdo.m_uid] = new KeyValuePair<float, bool>(Time.time, value);
            return value;
        }

        // Drops the cached answer once a chest has been written.
        internal static void ForgetFull(ZDO zdo)
        {
            if (zdo != null) FullCache.Remove(zdo.m_uid);
        }

        internal static bool IsFull(ZDO zdo)
        {
            if (zdo == null) return false;
            return BackpackRules.Full(ChestCount, i => Read(zdo, i).HaveEmptySlot());
        }

        // Put one item into the first chest that takes it. Returns the chest it went into, or -1 if every chest is full.
        internal static int TryAdd(ZDO zdo, ItemDrop.ItemData item, Container store)
        {
            for (int i = 0; i < ChestCount; i++)
            {
                Inventory inv = Read(zdo, i);
                // The clone goes in, so the original item data stays with the drop until it is
                // destroyed.
                if (!inv.CanAddItem(item) || !inv.AddItem(item.Clone())) continue;
                Write(zdo, i, inv);
                // The new item is on the disk (the Write above), but the STORE container is detached (its root is the troll)
                // so nothing marks it dirty and it never mirrors that. Mark the revision stale so the next Load - when the
                // player opens the chest - mirrors from disk.
                if (store != null) LastRevision(store) = uint.MaxValue;
                return i;
            }
            return -1;
        }

        // The troll's chest holder: a child object carrying Container, its container view on the troll. One per troll, made on first use.
        internal static Container Store(Character troll)
        {
            if (troll == null) return null;
            var found = troll.transform.Find(StoreName);
            // An existing child store is reused, so each troll has one.
            if (found != null) return found.GetComponent<Container>();

            // The store routes through the troll's own netview, so it needs a valid one.
            var net = troll.GetComponent<ZNetView>();
            if (net == null || !net.IsValid()) return null;

            Size();
            var obj = new GameObject(StoreName);
            // Kept inactive while it is set up, so the Container's own start-up runs only once the
            // fields below are in place.
            obj.SetActive(false);
            obj.transform.SetParent(troll.transform, false);

            var store = obj.AddComponent<Container>();
            // The name and the outside are the vanilla chest's, so the open/close panel is vanilla all but the title
            // (m_bkg IS the panel art - the inventory GUI only skins itself when IsBkgChest() says it is one).
            store.m_name = Name(0);
            store.m_bkg = _bkg;
            store.m_width = _w;
            store.m_height = _h;
            store.m_rootObjectOverride = net;       // the routing view lives on the troll
            store.m_privacy = Container.PrivacySetting.Public;
            store.m_checkGuardStone = false;
            store.m_autoDestroyEmpty = false;
            if (_source != null)
            {
                store.m_openEffects = _source.m_openEffects;   // the chest's open sound and effect - its look
                store.m_closeEffects = _source.m_closeEffects;
            }

            // Registering here sends this container's Load and Save through the troll's ZDO.
            Active[store] = 0;   // until Open() says which chest is showing
            obj.SetActive(true);

            ModLog.Info("BackpackStore: " + TrollTaming.Tag(troll)
                + " store ready (" + ChestCount + " chests of " + _w + " x " + _h + ")");
            return store;
        }

        // The player opened the troll's backpack. Ownership is not checked - almost every troll in the world is
        // NOT ours (multiplayer), so refusing would make opening anyone else's chest impossible.
        internal static bool Open(Character troll, int i, Humanoid user)
        {
            Container store = Store(troll);
            if (store == null)
            {
                ModLog.Warn("BackpackStore: no store on " + (troll != null ? TrollTaming.Tag(troll) : "?"));
                return false;
            }

            // Refuse, before anything, while someone already has the store open.
            if (InUse(store)) { if (user != null) user.Message(MessageHud.MessageType.Center, "$msg_inuse"); return false; }

            Active[store] = i;
            Tameable tame = troll.GetComponent<Tameable>();
            string title = Loc.T("stevethetroll_backpack_hover",
                tame != null ? tame.GetHoverName() : troll.name, (i + 1).ToString());
            store.m_name = title;
            // The inventory's own name is set too, since the panel title is taken from it.
            InvName(Inv(store)) = title;

            // Force the next Load to actually load - it skips loading while it believes the chest is already on
            // screen (m_lastRevision), which it is NOT when the chest was just put up for this troll.
            LastRevision(store) = uint.MaxValue;
            LoadNow(store);

            ModLog.Info("BackpackStore: " + TrollTaming.Tag(troll) + " chest " + (i + 1)
                + " opened by " + (user != null ? user.GetHoverName() : "?")
                + " (" + Inv(store).NrOfItems() + " stack(s))");

            return store.Interact(user, false, false);
        }

        // Valheim's own Load/Save are taken over for the store - it loads and saves by hand, from the troll's own ZDO.

        internal static bool Busy(Container store) => store != null && InUse(store);

        [HarmonyPatch(typeof(Container), "Load")]
        internal static class LoadPatch
        {
            internal static bool Prefix(Container __instance, ref bool __result)
            {
                // Containers that are not troll stores keep vanilla behaviour.
                if (!Active.TryGetValue(__instance, out int i)) return true;
                ZDO zdo = __instance.m_rootObjectOverride != null ? __instance.m_rootObjectOverride.GetZDO() : null;
                __result = false;                                   // matches the no-owner early return
                // Skips when the ZDO revision was already loaded or while the chest is open, so
                // open contents are not replaced under the player.
                if (zdo == null || zdo.DataRevision == LastRevision(__instance) || InUse(__instance)) return false;

                LastRevision(__instance) = zdo.DataRevision;
                byte[] data = zdo.GetByteArray(BackpackStore.Keys[i]);
                Inventory inv = Inv(__instance);       // the ONE instance - refreshed from disk, never reallocated
                Loading(__instance) = true;
                try
                {
                    // The one inventory is emptied and refilled in place, so views holding it stay
                    // correct.
                    inv.RemoveAll();
                    if (data != null && data.Length != 0) inv.Load(new ZPackage(data));
                }
                finally { Loading(__instance) = false; }
                __result = true;
                return false;
            }
        }

        // ...and on the way out: the store's inventory is saved into the troll's ZDO.
        [HarmonyPatch(typeof(Container), "Save")]
        internal static class SavePatch
        {
            internal static bool Prefix(Container __instance)
            {
                // Writes the active chest back to the troll's ZDO instead of the container's own
                // data.
                if (!Active.TryGetValue(__instance, out int i)) return true;
                ZDO zdo = __instance.m_rootObjectOverride != null ? __instance.m_rootObjectOverride.GetZDO() : null;
                if (zdo == null) return false;

                BackpackStore.Write(zdo, i, Inv(__instance));
                // The revision is recorded after the write so the next Load does not read back
                // what was just saved.
                LastRevision(__instance) = zdo.DataRevision;
                ModLog.Verbose("BackpackStore: chest " + (i + 1) + " saved (" + Inv(__instance).NrOfItems() + " stack(s))");
                return false;
            }
        }
    }
}

/*
 * When a tamed troll dies, the contents of its backpack are dropped into the world. Prefix reads
 * each chest from the troll's ZDO, gathers every stack into one list and overwrites each chest
 * with an empty inventory. Drop then packs that list into newly spawned crates near the body, or
 * scatters the stacks on the ground if no crate prefab is found. The local player is told only
 * when they own the troll.
 */
using System.Collections.Generic;
using KydlCore.Common;
using SteveTheTroll.Features.Trolls.Taming.Infrastructure;
using SteveTheTroll.Presentation.Notifications;
using UnityEngine;

namespace SteveTheTroll.Features.Trolls.Backpack.Infrastructure
{
    // When a troll dies, its backpack is emptied onto the ground in cargo crates.
    internal static class BackpackDeath
    {
        private const string CratePrefab = "CargoCrate";

        internal static void Prefix(Tameable __instance)
        {
            Character troll = __instance != null ? __instance.GetComponent<Character>() : null;
            if (troll == null || !troll.IsTamed() || !TrollTaming.IsTroll(troll)) return;

            ZNetView net = troll.GetComponent<ZNetView>();
            // Only the owner of the troll's network view may read and rewrite its ZDO, so other
            // peers leave the backpack alone.
            if (net == null || !net.IsValid() || !net.IsOwner()) return;
            ZDO zdo = net.GetZDO();

            List<ItemDrop.ItemData> all = new List<ItemDrop.ItemData>();
            // Each chest is emptied right after its items are copied into the list, so from here
            // on the list is the only copy of the load.
            for (int i = 0; i < BackpackStore.ChestCount; i++)
            {
                Inventory inv = BackpackStore.Read(zdo, i);
                all.AddRange(inv.GetAllItems());
                // Clear the storage as it drops (the store is ours; nobody can be using it mid-death).
                BackpackStore.Write(zdo, i, new Inventory("", null, 1, 1));
            }

            if (all.Count == 0)
            {
                ModLog.Verbose("BackpackDeath: " + TrollTaming.Tag(troll) + " died with an empty backpack");
                return;
            }

            int crates = Drop(all, troll.transform.position + Vector3.up);
            ModLog.Info("BackpackDeath: " + TrollTaming.Tag(troll) + " died - "
                + all.Count + " stack(s) dropped in " + crates + " cargo crate(s)");

            // With no local player the comparison uses -1, so no notice is shown.
            if (TrollTaming.Owner(troll) == (Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : -1L))
            {
                Notify.Show(
                    Loc.T("stevethetroll_backpack_dropped", __instance.GetHoverName(), crates.ToString()),
                    Notify.Kind.Death);
            }
        }

        private static int Drop(List<ItemDrop.ItemData> items, Vector3 at)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(CratePrefab) : null;
            if (prefab == null)
            {
                // No crate prefab - fall back to plain ground drops rather than losing the load.
                ModLog.Warn("BackpackDeath: no '" + CratePrefab + "' prefab - the items drop on the ground");
                foreach (ItemDrop.ItemData it in items)
                    ItemDrop.DropItem(it, it.m_stack, at + UnityEngine.Random.insideUnitSphere, Quaternion.identity);
                return 0;
            }

            int made = 0;
            Inventory room = null;
            foreach (ItemDrop.ItemData it in items)
            {
                // A new crate is opened only when the current one is missing or cannot take the
                // stack, so stacks fill crates in list order.
                if (room == null || !room.CanAddItem(it))
                {
                    // Crates sit 1.2 units apart along x: the third crate (made = 2) is offset by
                    // 2.4.
                    GameObject crate = Object.Instantiate(prefab, at + new Vector3(made * 1.2f, 0.5f, 0f), Quaternion.identity);
                    Container cont = crate.GetComponent<Container>();
                    if (cont == null) { ModLog.Warn("BackpackDeath: '" + CratePrefab + "' has no Container"); return made; }
                    room = cont.GetInventory();
                    made++;
                }
                room.AddItem(it);
            }
            return made;
        }
    }
}

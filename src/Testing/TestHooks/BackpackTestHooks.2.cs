using KydlCore.Common;
using SteveTheTroll.Features.Trolls.Backpack.Infrastructure;
using SteveTheTroll.Features.Trolls.Taming.Infrastructure;
using UnityEngine;

namespace SteveTheTroll.Testing.TestHooks
{
    /// <summary>
    /// Test hooks for backpack/depot scenarios: dropping items near a troll,
    /// filling and killing one, and counting crates. Must not change behaviour.
    /// </summary>
    internal static class BackpackTestHooks
    {
        /// <summary>Drops [count] prefabs at offset ([dx], [dz]) from a troll, on the ground.</summary>
        [TestHook("stt.dropNear")]
        private static int DropNear(GameObject troll, string prefab, int count, float dx, float dz)
        {
            // An unknown prefab name is an error rather than dropping nothing.
            var p = ZNetScene.instance.GetPrefab(prefab);
            if (p == null) throw new System.Exception(prefab + " prefab missing");
            int dropped = 0;
            for (int i = 0; i < count; i++)
            {
                // Each item is shifted 0.3 m further along x so they do not spawn inside each
                // other.
                var at = troll.transform.position + new Vector3(dx + i * 0.3f, 0f, dz);
                at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.3f;
                Object.Instantiate(p, at, Quaternion.identity);
                dropped++;
            }
            ModLog.Info("BackpackTestHooks: " + dropped + " x " + prefab + " dropped near " + TrollTaming.Tag(troll.transform));
            return dropped;
        }

        /// <summary>
        /// Fills a troll's backpack to capacity with stone and then kills it
        /// *in the same frame*, returning how many slots were filled.
        /// </summary>
        [TestHook("stt.fillAndKill")]
        private static int FillAndKill(GameObject troll)
        {
            var z = TrollTaming.Zdo(troll.GetComponent<Character>());
            int stacks = 0;
            var stone = ObjectDB.instance.GetItemPrefab("Stone").GetComponent<ItemDrop>().m_itemData;
            // Stops at the first refused stack; 500 is an upper bound so a backpack that never
            // refuses cannot loop forever.
            while (stacks < 500)
            {
                // Each stack is a fresh clone of 20 stones so no two backpack entries share one
                // item object.
                var item = stone.Clone(); item.m_stack = 20;
                item.m_dropPrefab = ObjectDB.instance.GetItemPrefab("Stone");
                if (BackpackStore.TryAdd(z, item, null) < 0) break;
                stacks++;
            }
            int filled, total;
            // Slot counts are read before the kill, while the backpack is still intact.
            BackpackStore.Fill(z, out filled, out total);
            // Killing in the same frame as the fill checks that a full backpack is kept through
            // death.
            KillTroll(troll);
            ModLog.Info("BackpackTestHooks: filled (" + stacks + " stack(s) added, " + filled + " of " + total + " slots) and killed " + troll.name + " in one frame");
            return filled;
        }

        /// <summary>Kills a troll with one massive hit. Returns whether it is dead.</summary>
        [TestHook("stt.killTroll")]
        private static bool KillTroll(GameObject troll)
        {
            var ch = troll.GetComponent<Character>();
            // 1e7 damage is far above any troll's health, so one hit kills.
            var hit = new HitData(); hit.m_damage.m_damage = 1e7f; hit.m_point = ch.transform.position;
            ch.Damage(hit);
            // Also accepts zero health, since death may not show until later in the frame.
            return ch.IsDead() || ch.GetHealth() <= 0f;
        }

        /// <summary>Counts CargoCrate placeables within [radius] of the player.</summary>
        [TestHook("stt.cratesNear")]
        private static int CratesNear(float radius)
        {
            var p = Player.m_localPlayer.transform.position;
            int n = 0;
            foreach (var z in Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
            {
                if (z == null || !z.IsValid()) continue;
                // Compares by prefab name, so clones count as CargoCrate too.
                if (Utils.GetPrefabName(z.gameObject) != "CargoCrate") continue;
                // Counts by distance in 3D, unlike the flat checks elsewhere.
                if (Vector3.Distance(z.transform.position, p) <= radius) n++;
            }
            return n;
        }
    }
}

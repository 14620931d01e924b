/*
 * Test hooks that act on a troll and the items around it. They drop prefab copies next to it, pack
 * its backpack with wood and kill it without letting a frame pass, kill it outright, and count
 * cargo crates near the player. FillAndKill reuses KillTroll directly rather than going through
 * the hook.
 */
using System;
using System.Collections.Generic;
using KydlCore.Common;
using SteveTheTroll.Configuration;
using SteveTheTroll.Features.Hubs.Infrastructure;
using SteveTheTroll.Features.Trolls.Backpack.Infrastructure;
using SteveTheTroll.Features.Trolls.Taming.Infrastructure;
using UnityEngine;

namespace SteveTheTroll.Testing.TestHooks
{
    internal static class BackpackTestHooks
    {
        /// <summary>Drops <paramref name="count"/> copies of <paramref name="prefab"/> beside the troll, 0.3 m apart.</summary>
        [TestHook("stt.dropNear")]
        private static int DropNear(GameObject troll, string prefab, int count, float dx, float dz)
        {
            // An unknown prefab name throws. A count of zero or less drops nothing and returns 0.
            var ps = ZNetScene.instance.GetPrefab(prefab);
            if (ps == null) { throw new Exception(prefab + " prefab missing"); }
            var made = 0;
            for (var i = 0; i < count; i++)
            {
                // Copies are lined up along x: with dx 1 and count 3 they land at offsets 1, 1.3
                // and 1.6. Each is lifted 0.3 m above the ground there.
                var p = troll.transform.position + new Vector3(dx + i * 0.3f, 0f, dz);
                p.y = ZoneSystem.instance.GetGroundHeight(p) + 0.3f;
                UnityEngine.Object.Instantiate(ps, p, Quaternion.identity);
                made++;
            }
            ModLog.Info("BackpackTestHooks: " + made + " x " + prefab + " dropped near " +
                        TrollTaming.Tag(troll.transform));
            return made;
        }

        /// <summary>Adds stacks of 20 wood to the troll's backpack until it refuses one, then kills the troll,
        ///   all in one frame.</summary>
        [TestHook("stt.fillAndKill")]
        private static int FillAndKill(GameObject troll)
        {
            var zdo = TrollTaming.Zdo(troll.GetComponent<Character>());
            var pushed = 0;
            var wood = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>().m_itemData;
            // The 500-stack cap ends the loop even if TryAdd never returns a negative result.
            while (pushed < 500)
            {
                // Each stack is a fresh clone of the shared item data, so setting its size and
                // drop prefab does not touch the template.
                var stack = wood.Clone();
                stack.m_stack = 20;
                stack.m_dropPrefab = ObjectDB.instance.GetItemPrefab("Wood");
                if (BackpackStore.TryAdd(zdo, stack, null) < 0) { break; }
                pushed++;
            }
            int usedSlots, usedStacks;
            BackpackStore.Fill(zdo, out usedSlots, out usedStacks);
            // The kill follows in the same call, so nothing runs between the fill and the death.
            KillTroll(troll);
            ModLog.Info("BackpackTestHooks: filled (" + pushed + " stack(s) added, " + usedSlots + " of " +
                        usedStacks + " slots) and killed " + troll.name + " in one frame");
            return usedSlots;
        }

        [TestHook("stt.killTroll")]
        private static bool KillTroll(GameObject troll)
        {
            var c = troll.GetComponent<Character>();
            var hit = new HitData();
            // A single hit of 10,000,000 damage. The result is true if the troll reports dead or
            // its health is at or below 0.
            hit.m_damage.m_damage = 10000000f;
            hit.m_point = c.transform.position;
            c.Damage(hit);
            return c.IsDead() || c.GetHealth() <= 0f;
        }

        /// <summary>Cargo crates within radius of the local player.</summary>
        [TestHook("stt.cratesNear")]
        private static int CratesNear(float radius)
        {
            var p = Player.m_localPlayer.transform.position;
            var n = 0;
            foreach (var v in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
            {
                // The prefab name must equal "CargoCrate" exactly. Distance is full 3D, so height
                // counts toward the radius.
                if (v != null && v.IsValid() && Utils.GetPrefabName(v.gameObject) == "CargoCrate" &&
                    Vector3.Distance(v.transform.position, p) <= radius) { n++; }
            }
            return n;
        }
    }
}

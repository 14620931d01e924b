using System.Linq;
using UnityEngine;
using KydlCore.Common;

namespace SteveTheTroll.Testing.TestHooks
{
    /// <summary>
    /// The test hooks of the hub home / build panel test series - ungated,
    /// so they exist in Debug and Release builds alike.
    /// </summary>
    internal static class HomeTestHooks
    {
        /// <summary>
        /// Hub home test series: the troll's current health, for the hurt marker probe
        /// and the heal measurement.
        /// </summary>
        [TestHook("stt.trollHealth")]
        private static int TrollHealth(GameObject troll)
        {
            Character c = troll.GetComponent<Character>();
            // Returns -1 when the object has no Character component.
            return c != null ? Mathf.RoundToInt(c.GetHealth()) : -1;
        }

        /// <summary>
        /// Hub home test series: deal damage to a troll, leaving it alive.
        /// </summary>
        [TestHook("stt.hurtTroll")]
        private static int HurtTroll(GameObject troll, float damage)
        {
            Character c = troll.GetComponent<Character>();
            // Health is floored at 1, so any damage leaves the troll alive.
            c.SetHealth(Mathf.Max(1f, c.GetHealth() - damage));
            return Mathf.RoundToInt(c.GetHealth());
        }

        /// <summary>
        /// The tab gates of the hub panel: setting or clearing the three custom data keys
        /// of the local player, so the tab states can be probed.
        /// </summary>
        [TestHook("stt.tabGates")]
        private static int TabGates(bool open)
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.m_customData == null)
                throw new System.Exception("no local player");
            // All three keys are set or all removed together; the returned count is 3 when opened
            // and 0 when closed.
            string[] keys = new string[] { "stt_hub_unlocked", "stevethetroll_first_tame", "stt_hub_built" };
            foreach (string key in keys)
            {
                if (open)
                    player.m_customData[key] = "1";
                else
                    player.m_customData.Remove(key);
            }
            int opened = keys.Count(delegate (string k) { return player.m_customData.ContainsKey(k); });
            ModLog.Info($"HomeTestHooks: hub tab gates {(open ? "opened" : "closed")}, {opened} of 3 open");
            return opened;
        }

        /// <summary>
        /// Defect 2 measurement: how many hit points are missing from the troll's maximum.
        /// </summary>
        [TestHook("stt.trollMissingHealth")]
        private static int TrollMissingHealth(GameObject troll)
        {
            Character c = troll.GetComponent<Character>();
            // Returns -1 when the object has no Character component; a troll at full health gives
            // 0.
            return c != null ? Mathf.RoundToInt(c.GetMaxHealth() - c.GetHealth()) : -1;
        }
    }
}

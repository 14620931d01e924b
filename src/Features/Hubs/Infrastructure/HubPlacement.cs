/*
 * Gates the Troll Hub buildable for the local player. Tick, polled every two seconds, records a
 * one-time unlock flag in the player's custom data once the costume set bonus is seen and teaches
 * the piece. Visible and Place are Harmony-style postfix and prefix hooks: the first makes the
 * build menu treat the hub as known once it is unlocked. The second re-checks the unlock, the hub
 * count and distance from HubRegistry, and the ground evenness before allowing a placement, in
 * that order, so the player sees the first reason that applies.
 */
using KydlCore.Common;
using SteveTheTroll.Configuration;
using SteveTheTroll.Features.Costume.Infrastructure;
using SteveTheTroll.Features.Hubs.Domain;
using SteveTheTroll.Presentation.Notifications;
using UnityEngine;

namespace SteveTheTroll.Features.Hubs.Infrastructure
{
    // Unlocks the Troll Hub once the player's costume set bonus is active. From then on it can
    // be placed from the build menu, unless there are too many hubs, another hub is too close
    // or the ground under its footprint is too uneven. Visible decides what the build menu
    // shows, Place what actually lands.
    internal static class HubPlacement
    {
        /// <summary>
        /// Only the key's presence counts as unlocked; the stored value is never read.
        /// </summary>
        internal const string UnlockKey = "stt_hub_unlocked";
        /// <summary>
        /// Largest allowed gap, in height units, between the lowest and highest ground sample from
        /// Uneven; a gap of exactly 8 still passes.
        /// </summary>
        internal const float MaxUneven = 8f;

        /// <summary>
        /// Next Time.time at which Tick does its work; it starts at 0, so the first call runs.
        /// </summary>
        static float _next;

        internal static bool Unlocked(Player p)
        {
            return p != null && p.m_customData != null && p.m_customData.ContainsKey(UnlockKey);
        }

        static bool SetActive(Player p)
        {
            // A hash of 0 means no set effect is known, and the player is then never treated as
            // wearing the set.
            int hash = CostumeItems.SetEffectHash;
            return p != null && hash != 0 && p.GetSEMan() != null && p.GetSEMan().HaveStatusEffect(hash);
        }

        // Rate limited itself. Unlocks the piece once, when the set bonus is first active.
        internal static bool Tick()
        {
            // Skipped calls return false, so a caller cannot tell a throttled call from one with
            // nothing to do.
            if (Time.time < _next || !ModSettings.HubsOn) return false;
            _next = Time.time + 2f;

            Player p = Player.m_localPlayer;
            if (p == null) return false;

            bool fresh = false;
            if (!Unlocked(p))
            {
                // Players who are already unlocked skip this and only re-run the piece learning
                // below.
                if (!HubUnlockRules.ShouldUnlock(false, SetActive(p))) return false;
                p.m_customData[UnlockKey] = "1";
                fresh = true;
                ModLog.Info("HubPlacement: the set bonus is active for the first time - Troll Hub unlocked for " + p.GetPlayerName());
            }

            // Learning is attempted on every non-throttled call. The unlock message appears only
            // on the call that set the flag, when Learn returns false and the prefab's Piece is
            // still not known to the player.
            if (!PieceLearning.Learn(p, "STT_TrollHub") && fresh && !PieceLearning.KnowsPiece(p, HubPiece()))
            {
                Notify.Show(Loc.T("stevethetroll_hub_msg_unlocked"), Notify.Kind.Good);
            }
            // True only on the single call that wrote the unlock flag.
            return fresh;
        }

        static Piece HubPiece()
        {
            GameObject pf = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("STT_TrollHub") : null;
            return pf != null ? pf.GetComponent<Piece>() : null;
        }

        static bool IsHub(Piece piece)
        {
            // Matching goes by the instance's GameObject name, which HubUnlockRules compares
            // against the prefab name.
            return piece != null && HubUnlockRules.IsHub(piece.gameObject.name, "STT_TrollHub");
        }

        // How level the ground is under a hub's footprint: the gap between the lowest and the
        // highest sampled point. Points without ground height are skipped.
        internal static float Uneven(Vector3 at)
        {
            ZoneSystem zs = ZoneSystem.instance;
            if (zs == null) return 0f;

            // Sentinels: if no sample had ground height, high stays below low and the result is 0.
            float low = float.MaxValue;
            float high = float.MinValue;
            for (int dx = -4; dx <= 4; dx++)
            {
                for (int dz = -4; dz <= 4; dz++)
                {
                    float g;
                    // A 9 by 9 grid spaced 3.4 apart, reaching 13.6 either side of the centre on
                    // both axes. Samples at 10.0 and 17.5 give a gap of 7.5, which passes
                    // MaxUneven.
                    if (!zs.GetGroundHeight(at + new Vector3(dx, 0f, dz) * 3.4f, out g)) continue;
                    low = Mathf.Min(low, g);
                    high = Mathf.Max(high, g);
                }
            }
            return high >= low ? high - low : 0f;
        }

        // What the build menu shows.
        internal static class Visible
        {
            internal static void Postfix(Player __instance, Piece piece, Player.RequirementMode mode, ref bool __result)
            {
                bool hub = IsHub(piece);
                // HubUnlockRules decides the answer; only the IsKnown mode and hub pieces are
                // flagged to it, and other pieces pass the original result through.
                __result = HubUnlockRules.KnownAnswer(__result, hub, mode == Player.RequirementMode.IsKnown, hub && Unlocked(__instance));
            }
        }

        // What is actually placed. Returning false explains the refusal in a message instead
        // of a silent bounce.
        internal static class Place
        {
            internal static bool Prefix(Player __instance, Piece piece, Vector3 pos)
            {
                // Pieces other than the hub are never blocked by this prefix.
                if (!IsHub(piece)) return true;

                string why = null;
                float gap;
                // Called before the lock check, so every hub placement attempt forces a registry
                // refresh.
                HubRules.Verdict overlap = HubRegistry.CanBuild(__instance.GetPlayerID(), pos, out gap);
                if (!ModSettings.HubsOn || !Unlocked(__instance))
                {
                    why = Loc.T("stevethetroll_hub_msg_locked");
                }
                else if (overlap == HubRules.Verdict.TooMany)
                {
                    why = Loc.T("stevethetroll_hub_msg_toomany", 10.ToString());
                }
                else if (overlap == HubRules.Verdict.TooClose)
                {
                    why = Loc.T("stevethetroll_hub_msg_tooclose", gap.ToString("0"), 1000f.ToString("0"));
                }
                else if (Uneven(pos) > MaxUneven)
                {
                    why = Loc.T("stevethetroll_hub_msg_uneven");
                }

                // Returning false makes the hooked placement skip, so nothing is built after the
                // message.
                if (why == null) return true;
                __instance.Message(MessageHud.MessageType.Center, why, 0, null, false);
                ModLog.Info("HubPlacement: refused - " + why);
                return false;
            }
        }
    }
}

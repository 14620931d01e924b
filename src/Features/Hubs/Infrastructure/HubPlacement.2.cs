using HarmonyLib;
using KydlCore.Common;
using SteveTheTroll.Features.Hubs.Domain;
using UnityEngine;

namespace SteveTheTroll.Features.Hubs.Infrastructure;

// The hub's unlock (by the costume set bonus) and its placement rules: locked, too many, too close and uneven ground.
internal static class HubPlacement
{
    // Set on the player once the set bonus has been active; stored in the player's custom data.
    internal const string UnlockKey = "stt_hub_unlocked";

    // The largest allowed spread of ground heights under a hub.
    internal const float MaxUneven = 8f;

    // Distance between two ground samples.
    private const float LatticeStride = 3.4f;

    internal static bool Unlocked(Player p)
    {
        return p != null && p.m_customData != null && p.m_customData.ContainsKey(UnlockKey);
    }

    private static bool SetActive(Player p)
    {
        int hash = Costume.Infrastructure.CostumeItems.SetEffectHash;
        return p != null && hash != 0 && p.GetSEMan() != null && p.GetSEMan().HaveStatusEffect(hash);
    }

    // Checked every 2 seconds: unlocks the hub the first time the set bonus is active and teaches the piece.
    internal static bool Tick()
    {
        // _next starts at 0, so the first call runs at once; afterwards at most every 2 seconds.
        if (Time.time < _next || !SteveTheTroll.Configuration.ModSettings.HubsOn)
        {
            return false;
        }
        _next = Time.time + 2f;
        Player p = Player.m_localPlayer;
        if (p == null)
        {
            return false;
        }
        bool unlocked = false;
        if (!Unlocked(p))
        {
            if (!HubUnlockRules.ShouldUnlock(false, SetActive(p)))
            {
                return false;
            }
            // Any value marks the unlock; only the key's presence is checked.
            p.m_customData[UnlockKey] = "1";
            unlocked = true;
            ModLog.Info($"HubPlacement: the set bonus is active for the first time - Troll Hub unlocked for {p.GetPlayerName()}");
        }
        // The notice is shown only on the tick that unlocked, and only if learning returned false
        // and the piece is still not known.
        if (!KydlCore.Common.PieceLearning.Learn(p, "STT_TrollHub") && unlocked && !KydlCore.Common.PieceLearning.KnowsPiece(p, HubPiece()))
        {
            SteveTheTroll.Presentation.Notifications.Notify.Show(KydlCore.Common.Loc.T("stevethetroll_hub_msg_unlocked"), SteveTheTroll.Presentation.Notifications.Notify.Kind.Good);
        }
        return unlocked;
    }

    private static Piece HubPiece()
    {
        GameObject pf = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("STT_TrollHub") : null;
        return pf != null ? pf.GetComponent<Piece>() : null;
    }

    private static bool IsHub(Piece piece) { return piece != null && HubUnlockRules.IsHub(piece.gameObject.name, "STT_TrollHub"); }

    // The spread between the lowest and the highest ground height on a 9 x 9 sample grid around the position.
    internal static float Uneven(Vector3 at)
    {
        ZoneSystem zs = ZoneSystem.instance;
        if (zs == null)
        {
            // With no zone system the ground counts as flat and never blocks placement.
            return 0f;
        }
        float lo = float.MaxValue;
        float hi = float.MinValue;
        for (int ix = -4; ix <= 4; ix++)
        {
            for (int iz = -4; iz <= 4; iz++)
            {
                // samples without a ground height are skipped
                if (!zs.GetGroundHeight(at + new Vector3(ix, 0f, iz) * LatticeStride, out float h))
                {
                    continue;
                }
                lo = Mathf.Min(lo, h);
                hi = Mathf.Max(hi, h);
            }
        }
        // When no sample had a height, lo stays above hi and the spread is 0.
        return hi >= lo ? hi - lo : 0f;
    }

    internal static class Visible
    {
        internal static void Postfix(Player __instance, Piece piece, Player.RequirementMode mode, ref bool __result)
        {
            bool ours = IsHub(piece);
            // Only the IsKnown answer for the hub is changed; it depends on the player's unlock.
            __result = HubUnlockRules.KnownAnswer(__result, ours, mode == Player.RequirementMode.IsKnown, ours && Unlocked(__instance));
        }
    }

    // Refuses to place a hub that is locked, over the hub limit, too close to another hub or on uneven ground.
    internal static class Place
    {
        internal static bool Prefix(Player __instance, Piece piece, Vector3 pos)
        {
            if (!IsHub(piece))
            {
                return true;
            }
            string msg = null;
            // The registry is checked before the lock test, though a locked hub always gets the
            // locked message first.
            Hubs.Domain.HubRules.Verdict verdict = HubRegistry.CanBuild(__instance.GetPlayerID(), pos, out float distance);
            // The order sets which single message is shown: locked, then too many, too close, then
            // uneven.
            if (!SteveTheTroll.Configuration.ModSettings.HubsOn || !Unlocked(__instance))
            {
                msg = KydlCore.Common.Loc.T("stevethetroll_hub_msg_locked");
            }
            else if (verdict == Hubs.Domain.HubRules.Verdict.TooMany)
            {
                // The 10 and 1000 shown in messages are fixed here and are not read from the
                // registry.
                msg = KydlCore.Common.Loc.T("stevethetroll_hub_msg_toomany", 10.ToString());
            }
            else if (verdict == Hubs.Domain.HubRules.Verdict.TooClose)
            {
                msg = KydlCore.Common.Loc.T("stevethetroll_hub_msg_tooclose", distance.ToString("0"), 1000f.ToString("0"));
            }
            else if (Uneven(pos) > MaxUneven)
            {
                msg = KydlCore.Common.Loc.T("stevethetroll_hub_msg_uneven");
            }
            if (msg == null)
            {
                return true;
            }
            __instance.Message(MessageHud.MessageType.Center, msg, 0, null);
            ModLog.Info($"HubPlacement: refused - {msg}");
            // Returning false skips the original placement.
            return false;
        }
    }

    private static float _next;
}

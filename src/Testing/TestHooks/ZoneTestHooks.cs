using KydlCore.Common;
using SteveTheTroll.Features.Hubs.Infrastructure;
using SteveTheTroll.Features.Trolls.Farming.Infrastructure;
using SteveTheTroll.Features.Trolls.Registry.Infrastructure;
using SteveTheTroll.Features.Trolls.World.Infrastructure;
using UnityEngine;

namespace SteveTheTroll.Testing.TestHooks;

/// <summary>
/// Test hooks for the troll zone-unload feature.
/// </summary>
internal static class ZoneTestHooks
{
    /// <summary>
    /// Sets the test override for the zone-simulation distance (near and total) and returns the near value.
    /// </summary>
    [TestHook("stt.zonesSimulation")]
    private static int ZonesSimulation(int near, int total)
    {
        TrollZones.TestNear = near;
        TrollZones.TestTotal = total;
        // Returns the near value as read back from TrollZones, not the argument.
        return TrollZones.TestNear;
    }

    /// <summary>True while the given troll object is inside the kept set (loaded).</summary>
    [TestHook("stt.trollZoneKept")]
    private static bool TrollZoneKept(GameObject troll)
    {
        // Uses the loaded object's live position. A null or unloaded troll reads false.
        return troll != null && TrollZones.IsZoneKept(troll.transform.position);
    }

    /// <summary>True while the ZDO of the currently followed troll is inside the kept set.</summary>
    [TestHook("stt.followedZoneKept")]
    private static bool FollowedZoneKept()
    {
        ZDO zdo = TestHooks.FollowedZdo();
        // Goes by the ZDO position, so this works while the troll has no loaded object.
        return zdo != null && TrollZones.IsZoneKept(zdo.GetPosition());
    }

    /// <summary>
    /// <c>stt.forceTravelling on/off</c>: sets the test override that forces the travelling state.
    /// </summary>
    [TestHook("stt.forceTravelling")]
    private static bool ForceTravelling(bool on)
    {
        TrollFrozenWatch.TestForceTravelling = on;
        return TrollFrozenWatch.TestForceTravelling;
    }

    /// <summary>True while the troll's own ZDO carries the frozen-state marker.</summary>
    [TestHook("stt.trollFrozen")]
    private static bool TrollFrozen(GameObject troll)
    {
        ZNetView netView = troll != null ? troll.GetComponent<ZNetView>() : null;
        // IsValid is checked before GetZDO is read. A missing view reads as not frozen.
        return netView != null && netView.IsValid()
               && TrollFrozenWatch.IsFrozenZdo(netView.GetZDO());
    }

    /// <summary>True while an EffectArea of the base type contains the given point relative to the player.</summary>
    [TestHook("stt.baseAreaAt")]
    private static bool BaseAreaAt(float dx, float dz)
    {
        Player player = Player.m_localPlayer;
        // dx and dz are world-axis offsets from the player, tested at the player's height, with
        // radius 0 so only the point itself counts.
        return player != null
        && EffectArea.IsPointInsideArea(player.transform.position + new Vector3(dx, 0f, dz), EffectArea.Type.PlayerBase, 0.0f);
    }

    /// <summary>
    /// Troll ownership claims counted by the zone feature plus those counted by the frozen watch.
    /// </summary>
    [TestHook("stt.ownTrollClaims")]
    private static int OwnTrollClaims()
    {
        // A sum of two counters, so a test sees the total but not which feature made each claim.
        return TrollZones.OwnTrollClaims + TrollFrozenWatch.OwnerClaims;
    }

    /// <summary>
    /// Read-only ownership description of the followed troll's own ZDO.
    /// </summary>
    [TestHook("stt.followedOwnership")]
    private static string FollowedOwnership()
    {
        return TrollOwnerDiag.Describe(TestHooks.FollowedZdo());
    }

    /// <summary>
    /// True while the followed troll lies within <paramref name="metres"/> of the player's nearest
    /// registered hub.
    /// </summary>
    [TestHook("stt.followedWithinHubZone")]
    private static bool FollowedWithinHubZone(int metres)
    {
        ZDO zdo = TestHooks.FollowedZdo();
        Player player = Player.m_localPlayer;
        if (zdo == null || player == null)
        {
            return false;
        }

        HubRegistry.All(true);
        // No hub for the player reads false. The distance bound is inclusive.
        return HubRegistry.Nearest(player.GetPlayerID(), zdo.GetPosition(), out float distance) != null
               && distance <= metres;
    }

    /// <summary>
    /// True while the followed troll's loaded object has a farmer that is not unloading.
    /// </summary>
    [TestHook("stt.followedFarming")]
    private static bool FollowedFarming()
    {
        ZDO zdo = TestHooks.FollowedZdo();
        // An unloaded troll has no instance, so it reads as not farming.
        ZNetView netView = zdo != null && ZNetScene.instance != null
            ? ZNetScene.instance.FindInstance(zdo)
            : null;
        TrollFarmer farmer = netView != null ? netView.GetComponent<TrollFarmer>() : null;
        // A farmer that is unloading counts as not farming.
        return farmer != null && !farmer.Unloading;
    }

    /// <summary>
    /// "triggered N, sideways M, passed K": how far trolls got around stragglers this session.
    /// </summary>
    [TestHook("stt.detourStats")]
    private static string DetourStats()
    {
        return $"triggered {FarmFriendDetour.Triggers}, sideways legs {FarmFriendDetour.SidewaysDone}, "
               + $"passed {FarmFriendDetour.Passed}";
    }

    /// <summary>
    /// One detour counter by name: <c>triggers</c>, <c>sideways</c>, <c>passed</c>.
    /// </summary>
    [TestHook("stt.detourCount")]
    private static int DetourCount(string counter)
    {
        switch (counter)
        {
            case "triggers":
                return FarmFriendDetour.Triggers;
            case "sideways":
                return FarmFriendDetour.SidewaysDone;
            case "passed":
                return FarmFriendDetour.Passed;
            default:
                // An unknown name throws, so a typo fails the test instead of reading as zero.
                throw new System.Exception($"unknown detour counter '{counter}' (triggers, sideways, passed)");
        }
    }

    /// <summary>Clears the detour counters: a run measures ITS OWN move, not the session's past ones.</summary>
    [TestHook("stt.resetDetourStats")]
    private static bool ResetDetourStats()
    {
        // The chained assignment zeroes all three counters in one statement.
        FarmFriendDetour.Triggers = FarmFriendDetour.SidewaysDone = FarmFriendDetour.Passed = 0;
        return true;
    }

    /// <summary>
    /// Number of kept zones right now.
    /// </summary>
    [TestHook("stt.keptZones")]
    private static int KeptZones()
    {
        return TrollZones.KeptCount;
    }
}

using KydlCore.Common;
using UnityEngine;

namespace SteveTheTroll.Testing.TestHooks;

/// <summary>
/// Readiness hooks for the test world: whether the area around the player has loaded and settled, a
/// teleport to the baked lake, and a water-depth check.
/// </summary>
internal static class WorldReadyTestHooks
{
    /// <summary>
    /// True when the world around the player is ready: ZNetScene reports the area ready, and the ground
    /// heights at five probe spots around the player have stayed the same for <see cref="StableSeconds"/>.
    /// Logs the total wait since the first ask when it succeeds.
    /// </summary>
    [TestHook("stt.worldReady")]
    private static bool WorldReady(float radius = 30f)
    {
        Player player = Player.m_localPlayer;
        // Until the player and both world singletons exist, this returns false without starting
        // the stopwatch.
        if (player == null || ZNetScene.instance == null || ZoneSystem.instance == null)
        {
            return false;
        }

        float now = UnityEngine.Time.time;
        // The stopwatch restarts only after a success. A run that never reaches ready leaves its
        // start time for the next run.
        if (_askedSince < 0f)
        {
            _askedSince = now; // the first ask of this run starts the stopwatch
        }

        Vector3 position = player.transform.position;
        if (!ZNetScene.instance.IsAreaReady(position))
        {
            // Losing area readiness discards the stable heights, so the settle timer starts again
            // once the area is back.
            _lastHeights = "";
            _sameSince = -1f;
            return false;
        }

        string heights = "";
        for (int i = 0; i < Probes.Length; i++)
        {
            // Probes the centre and points radius metres north, south, west and east. With the
            // default 30, the four outer spots are 30 m out. Heights are compared as F2 text, so
            // 12.341 and 12.344 both read "12.34" and count as unchanged.
            heights += ZoneSystem.instance
                           .GetGroundHeight(position + Probes[i] * radius).ToString("F2") + " ";
        }

        // The first reading after a reset only records the heights. True needs identical readings
        // at least StableSeconds apart.
        if (heights != _lastHeights)
        {
            _lastHeights = heights;
            _sameSince = now;
            return false;
        }

        if (now - _sameSince < StableSeconds)
        {
            return false;
        }

        KydlCore.Common.ModLog.Info($"WorldReadyTestHooks: world ready at {position:F0} after "
                                    + $"{now - _askedSince:F1} s (ground {heights.Trim()} m, "
                                    + $"{radius:F0} m around)");
        // Clears all state so the next ask starts a fresh wait.
        _askedSince = -1f;
        _lastHeights = "";
        _sameSince = -1f;
        return true;
    }

    /// <summary>"stt.toBakedLake" — teleports the player to just above the water at the baked lake.</summary>
    [TestHook("stt.toBakedLake")]
    private static string ToBakedLake()
    {
        Player player = Player.m_localPlayer;
        // Lands 0.5 m above the water level at the fixed lake spot.
        Vector3 lake = new(LakeX, ZoneSystem.instance.m_waterLevel + 0.5f, LakeZ);
        player.TeleportTo(lake, Quaternion.identity, true);
        KydlCore.Common.ModLog.Info($"WorldReadyTestHooks: player sent to the baked lake at {lake:F0}");
        return $"lake at {lake:F0}";
    }

    /// <summary>
    /// stt.inDeepWater — true when the ground under the player is more than <paramref name="depth"/> below
    /// the water surface.
    /// </summary>
    [TestHook("stt.inDeepWater")]
    private static bool InDeepWater(float depth)
    {
        Player player = Player.m_localPlayer;
        float waterLevel = ZoneSystem.instance.m_waterLevel;
        float ground = ZoneSystem.instance.GetGroundHeight(player.transform.position);
        KydlCore.Common.ModLog.Info($"WorldReadyTestHooks: real ground under the player {ground:F1} m, "
                                    + $"water surface {waterLevel:F1} m, wanted depth {depth:F1} m");
        // Example: water at 30 and depth 2 means the ground must be below 28.
        return ground < waterLevel - depth;
    }

    // Centre + four directions, scaled by the probe radius.
    private static readonly Vector3[] Probes =
    {
        Vector3.zero, Vector3.forward, Vector3.back, Vector3.left, Vector3.right,
    };
    private const float StableSeconds = 1f;

    private static string _lastHeights = "";
    private static float _sameSince = -1f;

    /// <summary>
    /// When this run first asked — set once and kept until the world is ready, so the log reports the
    /// whole wait.
    /// </summary>
    private static float _askedSince = -1f;

    private const float LakeX = 50f;
    private const float LakeZ = 201f;
}

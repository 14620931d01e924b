using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using KydlCore.Common;
using SteveTheTroll.Configuration;
using SteveTheTroll.Features.Trolls.Taming.Infrastructure;
using UnityEngine;

namespace SteveTheTroll.Features.Trolls.World.Infrastructure;

/// <summary>Keeps the zones around the local player's own far trolls loaded, so a troll outside the
/// player's area keeps farming: before the game creates its near objects, the objects of every zone within
/// ZoneRadius of such a troll (and of points asked for by KeepAround) join the near list, which the game then
/// also keeps from removing. After the creation, unowned objects the zones brought in are claimed by this
/// client - with ClaimNearBand also those the game already listed as near.</summary>
internal static class TrollZones
{
    private const float ScanSeconds = 2f;
    private const float ZoneSeconds = 1f;
    /// <summary>How long a point asked for by KeepAround stays kept.</summary>
    private const float KeepSeconds = 30f;

    private static readonly MethodInfo FindObjectsMethod = AccessTools.Method(typeof(ZDOMan), "FindObjects");
    private static readonly MethodInfo CreateObjectsMethod = AccessTools.Method(typeof(ZNetScene), "CreateObjects");

    private static readonly List<ZDOID> Tracked = new List<ZDOID>();
    private static readonly List<ZDO> Scratch = new List<ZDO>();
    private static readonly HashSet<Vector2s> Kept = new HashSet<Vector2s>();
    private static readonly List<ZDO> KeptObjects = new List<ZDO>();
    private static readonly List<ZDO> Added = new List<ZDO>();
    private static readonly List<KeyValuePair<Vector3, float>> Asked = new List<KeyValuePair<Vector3, float>>();
    private static float _nextScan, _nextZones;
    private static int _lastKept = -1;

    /// <summary>Test overrides of the zone simulation distance, in zones around the player (0 = none): within
    /// TestNear the game simulates the trolls by itself (default: the game's active area); own trolls farther out
    /// than TestTotal are not kept (default: no limit).</summary>
    internal static int TestNear { get; set; }
    internal static int TestTotal { get; set; }

    /// <summary>How often an unowned own troll was claimed by this client in a kept zone.</summary>
    internal static int OwnTrollClaims { get; private set; }

    /// <summary>Zones kept right now.</summary>
    internal static int KeptCount => Kept.Count;

    /// <summary>The own trolls at the edge of the player's area or outside it whose zones are kept.</summary>
    internal static IEnumerable<ZDOID> TrackedTrolls => Tracked;

    internal static bool IsZoneKept(Vector3 pos) => Kept.Contains(ZoneSystem.GetZone(pos));

    /// <summary>Keeps the zones around a point loaded for a while, e.g. where a troll walks next.</summary>
    internal static void KeepAround(Vector3 pos)
    {
        Asked.Add(new KeyValuePair<Vector3, float>(pos, Time.time + KeepSeconds));
        _nextZones = 0f;
    }

    /// <summary>Whether the reflected game parts this relies on resolve in this build: "PASS|SKIP|FAIL: ...".</summary>
    internal static string SelfCheck()
    {
        string detail = "ZDOMan.FindObjects " + (FindObjectsMethod != null) + ", ZNetScene.CreateObjects " + (CreateObjectsMethod != null);
        if (FindObjectsMethod == null || CreateObjectsMethod == null) return "FAIL: " + detail;
        if (ModSettings.TrollZoneRadius.Value <= 0f) return "SKIP: ZoneRadius 0 (off); " + detail;
        return "PASS: " + detail + ", " + KeptCount + " zone(s) kept for " + Tracked.Count + " troll(s)";
    }

    /// <summary>Harmony prefix/postfix on ZNetScene.CreateObjects.</summary>
    internal static class Create
    {
        internal static void Prefix(List<ZDO> currentNearObjects)
        {
            Added.Clear();
            if (currentNearObjects == null || !Refresh())
                return;
            var near = new HashSet<ZDO>(currentNearObjects);
            foreach (ZDO z in KeptObjects)
                if (z != null && z.IsValid() && near.Add(z))
                {
                    currentNearObjects.Add(z);
                    Added.Add(z);
                }
        }

        internal static void Postfix()
        {
            if (Kept.Count == 0) return;
            long session = ZDOMan.GetSessionID();
            foreach (ZDO z in ModSettings.ZoneClaimNearBand.Value ? KeptObjects : Added)
            {
                if (z == null || !z.IsValid() || z.GetOwner() != 0L) continue;
                z.SetOwner(session);
                if (Tracked.Contains(z.m_uid))
                {
                    OwnTrollClaims++;
                    ModLog.Info("TrollZones: own troll " + z.m_uid + " in a kept zone had no owner - claimed by this client");
                }
            }
            Added.Clear();
        }
    }

    // Re-reads the own far trolls every ScanSeconds and the kept zones' objects every ZoneSeconds.
    // False when nothing is kept.
    private static bool Refresh()
    {
        Player me = Player.m_localPlayer;
        float radius = ModSettings.TrollZoneRadius.Value;
        if (me == null || ZDOMan.instance == null || ZoneSystem.instance == null || FindObjectsMethod == null || !ModSettings.TrollsOn || radius <= 0f)
        {
            Tracked.Clear();
            Kept.Clear();
            KeptObjects.Clear();
            return false;
        }
        if (Time.time >= _nextScan) Scan(me);
        if (Time.time < _nextZones) return Kept.Count > 0;
        _nextZones = Time.time + ZoneSeconds;
        Kept.Clear();
        foreach (ZDOID id in Tracked)
        {
            ZDO z = ZDOMan.instance.GetZDO(id);
            if (z != null) AddZones(z.GetPosition(), radius);
        }
        Asked.RemoveAll(a => a.Value < Time.time);
        foreach (var a in Asked) AddZones(a.Key, radius);
        KeptObjects.Clear();
        object scratch = Activator.CreateInstance(FindObjectsMethod.GetParameters()[2].ParameterType);
        foreach (Vector2s zone in Kept)
            FindObjectsMethod.Invoke(ZDOMan.instance, new object[] { zone, KeptObjects, scratch });
        if (Kept.Count != _lastKept)
        {
            _lastKept = Kept.Count;
            ModLog.Verbose("TrollZones: " + Kept.Count + " zone(s) kept around " + Tracked.Count + " far own troll(s) and " + Asked.Count + " point(s), " + KeptObjects.Count + " object(s)");
        }
        return Kept.Count > 0;
    }

    // The living own trolls at the edge of the player's near area or outside it (and within TestTotal, when set),
    // so that a troll's zones are already kept when it walks out of the area.
    private static void Scan(Player me)
    {
        _nextScan = Time.time + ScanSeconds;
        Tracked.Clear();
        Scratch.Clear();
        int cursor = 0, guard = 0;
        while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(TrollTaming.TrollPrefab, Scratch, ref cursor)) { if (++guard > 10000) break; }
        Vector2s here = ZoneSystem.GetZone(me.transform.position);
        int nearArea = TestNear > 0 ? TestNear : ZoneSystem.instance.m_activeArea;
        foreach (ZDO z in Scratch)
        {
            if (z.GetLong(TrollTaming.OwnerKey, 0L) != me.GetPlayerID() || z.GetFloat(ZDOVars.s_health, 1f) <= 0f) continue;
            Vector2s zone = ZoneSystem.GetZone(z.GetPosition());
            int away = Math.Max(Math.Abs(zone.x - here.x), Math.Abs(zone.y - here.y));
            if (away >= nearArea && (TestTotal <= 0 || away <= TestTotal)) Tracked.Add(z.m_uid);
        }
    }

    // Every zone touched by the square of `radius` around the point.
    private static void AddZones(Vector3 pos, float radius)
    {
        Vector2s lo = ZoneSystem.GetZone(pos - new Vector3(radius, 0f, radius));
        Vector2s hi = ZoneSystem.GetZone(pos + new Vector3(radius, 0f, radius));
        for (int x = lo.x; x <= hi.x; x++)
            for (int y = lo.y; y <= hi.y; y++)
                Kept.Add(new Vector2s(x, y));
    }
}

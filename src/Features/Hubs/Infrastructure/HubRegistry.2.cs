using System.Collections.Generic;
using KydlCore.Common;
using KydlCore.Core;
using SteveTheTroll.Configuration;
using SteveTheTroll.Features.Hubs.Application;
using SteveTheTroll.Features.Hubs.Domain;
using SteveTheTroll.Features.Trolls.Taming.Infrastructure;
using UnityEngine;

namespace SteveTheTroll.Features.Hubs.Infrastructure
{
  /// <summary>The ZDO reads and the assignment decision - the only place that knows a
  /// hub is a ZDO at all. One scan is cached for three seconds: the methods below run
  /// per troll, for every troll in the world.</summary>
  internal static class HubRegistry
  {
    /// <summary>Which player owns a hub.</summary>
    internal const string OwnerKey = "stt_hub_owner";
    /// <summary>The display name of that owner.</summary>
    internal const string OwnerNameKey = "stt_hub_ownername";
    /// <summary>The owner's 1-based hub number.</summary>
    internal const string NumberKey = "stt_hub_no";
    /// <summary>The player-chosen sign name; empty = <see cref="HubRules.DefaultName"/>.</summary>
    internal const string NameKey = "stt_hub_name";
    /// <summary>The player-chosen <see cref="SteveTheTroll.Ui.SignStyle"/>.</summary>
    internal const string StyleKey = "stt_hub_style";
    /// <summary>A troll's manually assigned hub number; 0 = none.</summary>
    internal const string AssignKey = "stt_hub_assign";

    private static readonly List<HubInfo> Hubs = new List<HubInfo>();
    private static readonly List<ZDO> Scratch = new List<ZDO>();
    private static readonly HubAssignmentPipeline Assignment = new HubAssignmentPipeline(null);
    /// <summary>
    /// Starts in the past, so the first call always scans.
    /// </summary>
    private static float _next = -100f;
    private static int _lastCount = -1;

    /// <summary>Every live hub. Cached; <paramref name="force"/> rescans now (a build or
    /// a deconstruct must be seen at once, not up to three seconds later).</summary>
    internal static IList<HubInfo> All(bool force = false)
    {
      if (force || Time.time >= _next)
        Refresh();
      return Hubs;
    }

    private static void Refresh()
    {
      // The next scan time is set before the early return, so even without a ZDO manager the
      // registry rescans at most every three seconds.
      _next = Time.time + 3f;
      Hubs.Clear();
      ZDOMan man = ZDOMan.instance;
      if (man == null)
        return;
      Scratch.Clear();
      int offset = 0;
      // The iterative read returns true once all hubs are collected; the counter caps the loop, so
      // a read that never finishes cannot hang the frame.
      for (int safety = 0; safety <= 10000; safety++)
      {
        if (man.GetAllZDOsWithPrefabIterative("STT_TrollHub", Scratch, ref offset))
          break;
      }
      foreach (ZDO z in Scratch)
      {
        int number = z.GetInt(NumberKey, 0);
        // A hub without a number is not counted as live.
        if (number <= 0)
          continue;
        Hubs.Add(new HubInfo
        {
          Zdo = z,
          Owner = z.GetLong(OwnerKey, 0L),
          OwnerName = z.GetString(OwnerNameKey, ""),
          Number = number,
          Name = NameOf(z, number),
          Pos = z.GetPosition()
        });
      }
      // Logs only when the count changes, not on every three-second scan.
      if (Hubs.Count != _lastCount)
      {
        _lastCount = Hubs.Count;
        ModLog.Info("HubRegistry: " + Hubs.Count + " Troll Hub(s) known");
      }
    }

    /// <summary>The sign name, or the computed default when the player gave none.</summary>
    internal static string NameOf(ZDO z, int number)
    {
      string custom = z != null ? z.GetString(NameKey, "") : "";
      // An empty saved name means the default name for that number.
      return custom.Length > 0 ? custom : HubRules.DefaultName(number);
    }

    /// <summary>All hubs of one owner, ordered by number.</summary>
    internal static List<HubInfo> Own(long owner)
    {
      List<HubInfo> own = new List<HubInfo>();
      foreach (HubInfo h in All())
      {
        if (h.Owner == owner)
          own.Add(h);
      }
      own.Sort((a, b) => a.Number.CompareTo(b.Number));
      return own;
    }

    /// <summary>The hub a number belongs to, or null when there is none.</summary>
    internal static HubInfo Find(long owner, int number)
    {
      foreach (HubInfo h in All())
      {
        if (h.Owner == owner && h.Number == number)
          return h;
      }
      return null;
    }

    /// <summary>The nearest hub of one owner; null when there is none.</summary>
    internal static HubInfo Nearest(long owner, Vector3 pos, out float distance)
    {
      IList<HubInfo> hubs = All();
      // Parallel arrays, index by index with the hubs, so that HubRules can choose without knowing
      // about ZDOs; the chosen index maps straight back to a hub.
      long[] owners = new long[hubs.Count];
      float[] dist = new float[hubs.Count];
      for (int i = 0; i < hubs.Count; i++)
      {
        owners[i] = hubs[i].Owner;
        dist[i] = HubGeometry.Flat(hubs[i].Pos - pos);
      }
      int index = HubRules.NearestOwned(owner, owners, dist, out distance);
      return index >= 0 ? hubs[index] : null;
    }

    /// <summary>Whether a new one may be built here. Forced rescan, so a hub built or
    /// removed a moment ago already counts.</summary>
    internal static HubRules.Verdict CanBuild(long owner, Vector3 pos, out float nearest)
    {
      // Stays -1 when there are no hubs at all; HubRules.Check gets that -1 as the nearest
      // distance.
      nearest = -1f;
      foreach (HubInfo h in All(true))
      {
        float d = HubGeometry.Flat(h.Pos - pos);
        if (nearest < 0f || d < nearest)
          nearest = d;
      }
      return HubRules.Check(Own(owner).Count, nearest);
    }

    /// <summary>The hub one troll answers to, as the assignment pipeline decides from the
    /// manual number and the owner's nearest hub; null when the feature is off, the troll
    /// has no owner or no hub applies.</summary>
    internal static HubInfo For(long owner, Vector3 trollPos, int manual)
    {
      // Owner 0 means the troll is untamed or its owner is not known, so no hub applies.
      if (!ModSettings.HubsOn || owner == 0)
        return null;
      float nearest;
      HubInfo nearestHub = Nearest(owner, trollPos, out nearest);
      // A manual number whose hub no longer exists is passed on with distance -1, and the pipeline
      // decides what happens then.
      HubInfo manualHub = manual > 0 ? Find(owner, manual) : null;
      OperationResponse<int> decided = Assignment.Evaluate(new HubAssignmentInput(
        ModSettings.HubsOn,
        owner,
        manual,
        manualHub != null ? HubGeometry.Flat(manualHub.Pos - trollPos) : -1f,
        nearestHub != null ? nearestHub.Number : 0,
        nearest,
        ModSettings.HubAuto));
      // A failed or zero decision means no hub, and the troll falls back to its bed.
      if (!decided.IsSuccess || decided.Value <= 0)
        return null;
      // The chosen number is looked up again, so a hub the pipeline named but that is gone gives
      // null.
      return Find(owner, decided.Value);
    }

    /// <summary>For a troll: the assignment in its ZDO, the owner and the position.</summary>
    internal static HubInfo For(Character troll)
    {
      ZDO z = TrollTaming.Zdo(troll);
      return z != null
          ? For(TrollTaming.Owner(troll), troll.transform.position, z.GetInt(AssignKey, 0))
          : null;
    }

    /// <summary>The name of where this troll is heading; "bed" without a hub.</summary>
    internal static string DestinationName(Character troll)
    {
      HubInfo h = For(troll);
      return h != null ? h.Name : Loc.T("stevethetroll_dest_bed");
    }

    /// <summary>Where a troll is anchored: its hub's position, else the given bed
    /// position; true when a hub applies.</summary>
    internal static bool Anchor(Character troll, Vector3 bed, out Vector3 at)
    {
      HubInfo h = For(troll);
      at = h != null ? h.Pos : bed;
      return h != null;
    }
  }
}

/*
 * Keeps one farming spot per troll in the troll's networked zdo, using Vector3.zero to mean "no
 * spot", and a per-instance list of far places it gave up on, each with an expiry time. Spot reads
 * the stored vector, and Remember writes it only when this peer owns the view. FindFar runs the
 * long-range search with a skip filter built from the expiring list, the no-hit circles and, when
 * a hub is given, the hub rules. GiveUp adds to that list, and IsBad drops expired entries as it
 * scans.
 */
using System.Collections.Generic;
using HarmonyLib;
using KydlCore.Common;
using SteveTheTroll.Features.Hubs.Domain;
using SteveTheTroll.Features.Hubs.Infrastructure;
using SteveTheTroll.Features.Trolls.Combat.Domain;
using SteveTheTroll.Features.Trolls.Combat.Infrastructure;
using SteveTheTroll.Features.Trolls.Taming.Infrastructure;
using SteveTheTroll.Ui;
using UnityEngine;
using static SteveTheTroll.Configuration.ModSettings;

namespace SteveTheTroll.Features.Trolls.Farming.Infrastructure;

// A troll's farming spot, kept in its zdo and written only by the zdo's owner, and the far places it
// gave up on, which are skipped for a while.
internal sealed class FarmSpotMemory
{
    internal const string SpotKey = "stt_spot";
    internal const float FarBadSeconds = 120f;
    internal const float FarBadRadius = 30f;

    private readonly Component _troll;
    /// <summary>
    /// Each entry pairs a position with its Time.time expiry. The list lives only in this object
    /// and is not written to the zdo.
    /// </summary>
    private readonly List<KeyValuePair<Vector3, float>> _badFar = new();

    internal FarmSpotMemory(Component troll)
    {
        _troll = troll;
    }

    internal bool Spot(out Vector3 spot)
    {
        spot = Vector3.zero;
        ZNetView nv = _troll.GetComponent<ZNetView>();
        // An invalid or missing view reports no spot. A real spot exactly at the world origin also
        // reads as absent, because zero is the marker.
        if (nv == null || !nv.IsValid()) { return spot != Vector3.zero; }
        spot = nv.GetZDO().GetVec3(SpotKey, Vector3.zero);
        return spot != Vector3.zero;
    }

    internal bool Remember(Vector3 at)
    {
        ZNetView nv = _troll.GetComponent<ZNetView>();
        bool owner = nv != null && nv.IsValid() && nv.IsOwner();
        if (owner)
        {
            // A replacement is logged only when the new spot is more than 1 m away on the flat.
            // For example, old (100,0,50) and new (100,0,50.5) are 0.5 m apart, so nothing is
            // logged.
            if (Spot(out Vector3 old) && HubGeometry.Flat(old - at) > 1f)
            {
                ModLog.Verbose("FarmSpotMemory: " + TrollTaming.Tag(_troll) + " spot " + old.ToString("F0") +
                               " replaced by " + at.ToString("F0") + " (" + HubGeometry.Flat(old - at).ToString("F0") +
                               " m apart)");
            }

            nv.GetZDO().Set(SpotKey, at);
        }
        else
        {
            ModLog.Verbose("FarmSpotMemory: " + TrollTaming.Tag(_troll) + " spot " + at.ToString("F0") +
                           " not written (not the owner)");
        }

        // The result tells the caller whether the spot was actually stored, so a non-owner learns
        // that its write was dropped.
        return owner;
    }

    internal bool IsBad(Vector3 p)
    {
        // The scan runs backwards so that RemoveAt does not shift entries that have not been
        // checked yet. An early match returns before the older entries are pruned.
        for (int i = _badFar.Count - 1; i >= 0; i--)
        {
            if (Time.time >= _badFar[i].Value)
            {
                _badFar.RemoveAt(i);
                continue;
            }

            Vector3 d = _badFar[i].Key - p;
            // Height is ignored, and the squared flat distance is compared with 30² = 900.
            d.y = 0f;
            if (d.sqrMagnitude <= FarBadRadius * FarBadRadius) { return true; }
        }

        return false;
    }

    internal bool FindFar(Vector3 from, int tier, IList<TrollFocus.Goal> goals, HubInfo hub, out Vector3 pos,
        out string item)
    {
        // The circles are copied once per search, so the skip test does not fetch them again for
        // each candidate.
        List<NoHitCircle> noHit = new(TrollNoHit.Circles());
        // A candidate is skipped if it was given up on recently, lies inside a no-hit circle, or
        // the hub rules forbid farming at its distance from the hub edge. With a null hub only the
        // first two checks apply.
        bool skip(Vector3 p) =>
            IsBad(p) || TrollNoHit.InsideAny(noHit, p) ||
            (hub != null && !HubRules.FarmAllowed(true, HubGeometry.FromEdge(hub.Pos, p)));
        bool ok = TrollFarming.FindFar(from, new TrollFarming.SearchRange(FarmLongRange.Value, FarmMaxRange.Value),
            tier, goals, skip, out pos, out item);
        ModLog.Verbose("TrollFarmer: " + TrollTaming.Tag(_troll) + " long-range search: " + TrollFarming.LastFar);
        return ok;
    }

    internal int GiveUp(Vector3 p)
    {
        // A place is added again on every call, even if it is already listed. The returned count
        // still includes entries that have expired but not yet been pruned.
        _badFar.Add(new KeyValuePair<Vector3, float>(p, Time.time + FarBadSeconds));
        ModLog.Verbose("FarmSpotMemory: " + TrollTaming.Tag(_troll) + " skips " + p.ToString("F0") + " for " +
                       FarBadSeconds.ToString("0") + " s (" + _badFar.Count + " bad far place(s))");
        return _badFar.Count;
    }
}

using KydlCore.Common;
using SteveTheTroll.Configuration;
using SteveTheTroll.Features.Hubs.Domain;
using SteveTheTroll.Features.Hubs.Infrastructure;
using SteveTheTroll.Features.Trolls.Combat.Infrastructure;
using SteveTheTroll.Features.Trolls.Taming.Infrastructure;
using SteveTheTroll.Ui;
using System.Collections.Generic;
using UnityEngine;

namespace SteveTheTroll.Features.Trolls.Farming.Infrastructure
{
    // What a spot remembers between trips: where it started farming
    // (ZDO, survives a restart), the far places that produced nothing
    // (skipped for a while and forgotten on a restart), and the long
    // range search for a stocked place far from the bed.
    internal sealed class FarmSpotMemory
    {
        internal const string SpotKey = "stt_spot"; // ZDO: where this troll started farming
        internal const float FarBadSeconds = 120f;  // how long a place the farm gained nothing at is skipped
        internal const float FarBadRadius = 30f;

        readonly Component _troll;
        /// <summary>
        /// Each entry holds a position and its expiry time. The list lives only in memory, so a
        /// restart forgets it.
        /// </summary>
        readonly List<KeyValuePair<Vector3, float>> _badFar = new List<KeyValuePair<Vector3, float>>();

        internal FarmSpotMemory(Component troll)
        {
            _troll = troll;
        }

        internal bool Spot(out Vector3 spot)
        {
            spot = Vector3.zero;
            ZNetView nv = _troll.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid())
            {
                return spot != Vector3.zero;
            }
            // Vector3.zero doubles as "no spot", so a spot exactly at the origin counts as none.
            spot = nv.GetZDO().GetVec3(SpotKey, Vector3.zero);
            return spot != Vector3.zero;
        }

        // Only the owner's peer writes. False when this peer is not the
        // owner: the spot was not remembered.
        internal bool Remember(Vector3 at)
        {
            ZNetView nv = _troll.GetComponent<ZNetView>();
            bool owner = nv != null && nv.IsValid() && nv.IsOwner();
            if (owner)
            {
                nv.GetZDO().Set(SpotKey, at);
            }
            else
            {
                ModLog.Verbose("FarmSpotMemory: " + TrollTaming.Tag(_troll) + " spot " + at.ToString("F0") + " not written (not the owner)");
            }
            return owner;
        }

        internal bool IsBad(Vector3 p)
        {
            // Walking backwards lets expired entries be removed during the scan. They are pruned
            // only here, on lookup.
            for (int i = _badFar.Count - 1; i >= 0; i--)
            {
                if (Time.time >= _badFar[i].Value)
                {
                    _badFar.RemoveAt(i);
                    continue;
                }
                Vector3 d = _badFar[i].Key - p;
                d.y = 0f;
                // A place counts as bad within a flat 30 m of any live entry, whatever its height.
                if (d.sqrMagnitude <= FarBadRadius * FarBadRadius)
                {
                    return true;
                }
            }
            return false;
        }

        internal bool FindFar(Vector3 from, int tier, IList<TrollFocus.Goal> goals, HubInfo hub, out Vector3 pos, out string item)
        {
            Vector3 bedPos;
            bool hasBedPos = TrollNoHit.Bed(out bedPos);
            float noHitR = ModSettings.NoHitRadius.Value;
            // The predicate returns true for places the search must skip: recently fruitless,
            // inside the no-hit zone around the bed, or outside where the hub allows farming.
            System.Func<Vector3, bool> far = p =>
            {
                if (IsBad(p))
                {
                    return true;
                }
                // No-hit zone: no far job begins inside it either
                if (ModSettings.On && hasBedPos && noHitR > 0f && TrollNoHit.Inside(bedPos, p, noHitR))
                {
                    return true;
                }
                return hub != null && !HubRules.FarmAllowed(true, HubGeometry.Flat(p - hub.Pos));
            };
            bool ok = TrollFarming.FindFar(from, new TrollFarming.SearchRange(ModSettings.FarmLongRange.Value, ModSettings.FarmMaxRange.Value), tier, goals, far, out pos, out item);
            ModLog.Verbose("TrollFarmer: " + TrollTaming.Tag(_troll) + " long-range search: " + TrollFarming.LastFar);
            return ok;
        }

        internal int GiveUp(Vector3 p)
        {
            // Each give-up adds a fresh entry even near an old one. Duplicates simply expire on
            // their own.
            _badFar.Add(new KeyValuePair<Vector3, float>(p, Time.time + FarBadSeconds));
            ModLog.Verbose("FarmSpotMemory: " + TrollTaming.Tag(_troll) + " skips " + p.ToString("F0") + " for " + FarBadSeconds.ToString("0") + " s (" + _badFar.Count + " bad far place(s))");
            return _badFar.Count;
        }
    }
}

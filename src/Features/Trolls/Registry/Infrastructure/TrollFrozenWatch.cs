using System;
using System.Collections.Generic;
using KydlCore.Common;
using KydlCore.Features.Diagnostics.Contracts;
using SteveTheTroll.Configuration;
using SteveTheTroll.Features.Hubs.Infrastructure;
using SteveTheTroll.Features.Trolls.Farming.Infrastructure;
using SteveTheTroll.Features.Trolls.Home.Infrastructure;
using SteveTheTroll.Features.Trolls.Recovery.Infrastructure;
using SteveTheTroll.Features.Trolls.Registry.Domain;
using SteveTheTroll.Features.Trolls.Taming.Infrastructure;
using SteveTheTroll.Features.Trolls.World.Infrastructure;
using SteveTheTroll.Presentation.Notifications;
using UnityEngine;

namespace SteveTheTroll.Features.Trolls.Registry.Infrastructure
{
    // Whether this player's trolls that should be travelling actually move. One that stands
    // still too long climbs through stages: reported and claimed, rebuilt from its ZDO, and
    // at last moved along towards the nearest hub.
    internal static class TrollFrozenWatch
    {
        // Whether the troll should be travelling, mirrored onto its ZDO by the client that
        // owns it and read from there everywhere else.
        internal const string TravelKey = "stt_travel";

        /// <summary>
        /// Tick does work at most every 2 s and returns -1 in between.
        /// </summary>
        private const float TickSeconds = 2f;
        private static float _next;
        /// <summary>
        /// Keyed by ZDOID, so a watch outlives the troll's object unloading and loading again.
        /// </summary>
        private static readonly Dictionary<ZDOID, Watch> Watches = new Dictionary<ZDOID, Watch>();

        // Set from elsewhere: a troll it says yes for is not watched at all.
        internal static System.Func<Character, bool> Excluded;

        // How often this client claimed a loaded troll that nobody owned.
        internal static int OwnerClaims;
        /// <summary>
        /// Rebuilt on every tick, so IsFrozen reflects the last tick only.
        /// </summary>
        private static readonly HashSet<string> Frozen = new HashSet<string>();
        private static readonly List<ZDOID> Ids = new List<ZDOID>();
        /// <summary>
        /// Seen keeps a troll that is both in view and zone-tracked from being checked twice.
        /// </summary>
        private static readonly HashSet<ZDOID> Seen = new HashSet<ZDOID>();

        private sealed class Watch
        {
            internal Vector3 Pos;
            internal float StillSince;
            internal float NextCatchUp;
            internal FrozenStage Stage;
            internal string SttId = "";
        }

        internal static bool IsFrozenZdo(ZDO z) { return z != null && IsFrozen(z.GetString("stt_id")); }
        internal static bool IsFrozen(string sttId) { return sttId != null && Frozen.Contains(sttId); }

        // Returns how many own trolls are frozen, or -1 on a tick that did not run.
        internal static int Tick()
        {
        if (Time.time < _next) return -1;
            _next = Time.time + TickSeconds;
            var me = Player.m_localPlayer;
            var zm = ZDOMan.instance;
        // Leaving the world or switching the mod off drops every watch, and stages start over from
        // none.
        if (me == null || zm == null || ZNetScene.instance == null || !ModSettings.On) { Watches.Clear(); Frozen.Clear(); return 0; }

            long meId = me.GetPlayerID();
            // The tamed trolls in view, and the ones the zones keep track of even when they
            // no longer render.
            Seen.Clear();
            Ids.Clear();
            foreach (var c in Character.GetAllCharacters())
            {
                // Only tamed trolls are gathered here; Check filters by owner.
                var z = c != null && c.IsTamed() && TrollTaming.IsTroll(c) ? TrollTaming.Zdo(c) : null;
                if (z != null && Seen.Add(z.m_uid)) Ids.Add(z.m_uid);
            }
            foreach (var id in TrollZones.TrackedTrolls)
                if (Seen.Add(id)) Ids.Add(id);

            // Cleared before the checks, so only trolls found frozen this tick are listed.
            Frozen.Clear();
            foreach (var id in Ids) Check(zm, id, meId);

            var gone = new List<ZDOID>();
            // Collected first, because the dictionary cannot be changed while it is enumerated.
            foreach (var k in Watches.Keys) if (!Seen.Contains(k)) gone.Add(k);
            foreach (var k in gone) Watches.Remove(k);

            if (ModLog.IsDue("TrollFrozenWatch.status", 30))
                ModLog.Every("TrollFrozenWatch.status", 30, "watching " + Watches.Count + " own troll(s), " + Frozen.Count + " frozen");
            return Frozen.Count;
        }

    private static void Check(ZDOMan zm, ZDOID id, long me)
        {
            var z = zm.GetZDO(id);
            // A missing health value reads as 1, so it counts as alive. Dead trolls and others'
            // trolls drop their watch.
            if (z == null || z.GetFloat(ZDOVars.s_health, 1f) <= 0f || z.GetLong("stt_owner", 0L) != me)
            {
                Watch left;
                if (Watches.TryGetValue(id, out left))
                    ModLog.Info("TrollFrozenWatch: troll " + id + " [" + left.SttId + "] leaves the watch - " +
                                (z == null ? "its ZDO no longer exists (last known at " + left.Pos.ToString("F0") +
                                             ", stage " + left.Stage + ")"
                                 : z.GetFloat(ZDOVars.s_health, 1f) <= 0f ? "it is dead"
                                 : "it no longer belongs to this player"));
                Watches.Remove(id);
                return;
            }

            var view = ZNetScene.instance.FindInstance(z);
            var c = view != null ? view.GetComponent<Character>() : null;

            // Loaded here and, by FrozenRules, owned by nobody: this client claims it.
            bool local = z.IsOwner();
            // Only a loaded troll owned by another client is considered for a claim.
            if (c != null && !local && FrozenRules.ShouldClaim(z.GetOwner()))
            {
                OwnerClaims++;
                                    ModLog.Info("TrollFrozenWatch: " + TrollTaming.Tag(c) + " is loaded but nobody owns it (" +
                            TrollOwnerDiag.Describe(z) + ") - this client claims it");
                z.SetOwner(ZDOMan.GetSessionID());
                                    // Ownership is read back rather than assumed after SetOwner.
                                    local = z.IsOwner();
                ModLog.Info("TrollFrozenWatch: " + TrollTaming.Tag(c) + " claim result - owner now " + z.GetOwner() +
                            ", this client owns it " + local + ", persistent " + z.Persistent +
                            ", ZDO sector " + z.GetSector() + ", player zone " +
                            ZoneSystem.GetZone(Player.m_localPlayer.transform.position));
            }

            // Trolls the exclusion covers leave the watch.
            if (c != null && Excluded != null && Excluded(c))
            {
                // Dropping the watch means a troll that stops being excluded starts with a fresh
                // timer.
                Watches.Remove(id);
                return;
            }

            // Where this client owns the loaded troll, whether it should be travelling is
            // worked out here and mirrored onto the ZDO; elsewhere the mirrored value stands.
            bool moving = z.GetInt(TravelKey, 0) == 1;
            // Only the owner writes the key, and only when the value changes.
            if (c != null && local)
            {
                moving = IsTravelling(c);
                if (moving != (z.GetInt(TravelKey, 0) == 1))
                    z.Set(TravelKey, moving ? 1 : 0);
            }

            // Where the troll is: on screen the object is followed rather than the ZDO.
            Vector3 pos = c != null ? c.transform.position : z.GetPosition();
            Watch w;
            if (!Watches.TryGetValue(id, out w))
            {
                // The first sighting only records position and time; no stage can start yet.
                Watches[id] = new Watch { Pos = pos, StillSince = Time.time, SttId = z.GetString("stt_id", "") };
                return;
            }

            // Horizontal on purpose.
            float moved = Vector2.Distance(new Vector2(pos.x, pos.z), new Vector2(w.Pos.x, w.Pos.z));
            // Standing still while not meant to travel never counts. Either case resets the stage
            // and the timer.
            if (FrozenRules.Moved(moved) || !moving)
            {
                if (w.Stage != FrozenStage.None)
                    ModLog.State("troll " + id, "frozen (" + w.Stage + ")", "moving",
                                 "moved " + moved.ToString("F1") +
                                 " m after " + (Time.time - w.StillSince).ToString("F0") + " s");
                w.Pos = pos; w.StillSince = Time.time; w.Stage = FrozenStage.None; w.NextCatchUp = 0f;
                return;
            }
            FrozenStage next = FrozenRules.StageFor(true, Time.time - w.StillSince);
            if (next == FrozenStage.None) return;
            // The id may have been empty at the first sighting, so it is read again.
            if (string.IsNullOrEmpty(w.SttId)) w.SttId = z.GetString("stt_id", "");
            if (!string.IsNullOrEmpty(w.SttId)) Frozen.Add(w.SttId);

            // Stages only climb, so each stage's actions run once per freeze.
            if (next > w.Stage) Climb(z, c, view, w, next, pos);

            if (next == FrozenStage.CatchUp && Time.time >= w.NextCatchUp)
            {
                // A catch-up step runs at most every 10 s.
                w.NextCatchUp = Time.time + 10f;
                CatchUp(z, c, w, pos, z.GetLong("stt_owner", 0L));
            }
        }

        // Whether this troll should be moving: a walk back, or a farmer travelling or going
        // home, unless it is working through a recovery cycle; holding, attacking and
        // staggering are weighed by FrozenRules.
        private static bool IsTravelling(Character c)
        {
            var farmer = c.GetComponent<TrollFarmer>();
            // The test hook also bypasses the recovery exemption below.
            bool walking = TestForceTravelling || c.GetComponent<TrollReturn>() != null ||
                           (farmer != null && (farmer.Travelling || farmer.GoingHome));
            var recovery = c.GetComponent<TrollRecovery>();
            if (walking && !TestForceTravelling && recovery != null && recovery.Recovering)
            {
                ModLog.Every("TrollFrozenWatch.recovering." + c.GetInstanceID(), 30,
                             "TrollFrozenWatch: " + TrollTaming.Tag(c) + " is working through a recovery cycle - not counted as frozen");
                walking = false;
            }
            return FrozenRules.ExpectsMovement(walking, TrollHold.IsHolding(c), c.InAttack(), c.IsStaggering());
        }

        // The test hook: counts the troll as travelling even though nothing says it is.
        internal static bool TestForceTravelling;

        private static void Climb(ZDO z, Character c, ZNetView view, Watch w, FrozenStage stage, Vector3 pos)
        {
            float still = Time.time - w.StillSince;
            string tag = c != null ? TrollTaming.Tag(c) : "troll " + z.m_uid;
            ModLog.State("troll " + z.m_uid, w.Stage.ToString(), stage.ToString(),
                         "not moved for " + still.ToString("F0") + " s at " + pos.ToString("F0") +
                         ", loaded " + (c != null) + ", owner here " + z.IsOwner());
            w.Stage = stage;
            switch (stage)
            {
                case FrozenStage.Reclaim:
                    ModLog.Info("TrollFrozenWatch: " + tag + " has not moved for " + still.ToString("F0") +
                                " s although it should be travelling - evidence dumped, player told");
                    FlightRecorder.Dump("TrollFrozenWatch: " + tag + " has not moved for " + still.ToString("F0") +
                                        " s although it should be travelling (at " + pos.ToString("F0") + ")");
                    Tell(w, pos, still);
                    // Claimed here so this client can move it; its zone is kept around it.
                    if (!z.IsOwner()) z.SetOwner(ZDOMan.GetSessionID());
                    TrollZones.KeepAround(pos);
                    break;
                case FrozenStage.Rebuild:
                    if (view != null && view.IsValid())
                    {
                        // The instance goes, its ZDO and its place in the world stay.
                        var zdo = view.GetZDO();
                        // Ownership is claimed before the instance is dropped.
                        view.ClaimOwnership();
                        bool dropped = DropInstanceKeepZdo(view);
                        ModLog.Warn("TrollFrozenWatch: " + tag + (dropped
                            ? " rebuilt from its ZDO (frozen for "
                            : " could NOT be rebuilt, left as it is (frozen for ") + still.ToString("F0") +
                            " s); its ZDO " + (zdo != null && ZDOMan.instance.GetZDO(zdo.m_uid) != null
                            ? "is still there"
                            : "IS GONE"));
                        // A rebuilt troll skips KeepAround. One with no valid view only has its
                        // zone kept.
                        break;
                    }
                    TrollZones.KeepAround(pos);
                    break;
                case FrozenStage.CatchUp:
                    // From here on it is moved along towards the nearest hub, a step at a time.
                    ModLog.Warn("TrollFrozenWatch: " + tag + " still frozen after " + still.ToString("F0") +
                                " s - it is moved along its route");
                    break;
            }
        }

        // Takes the instance off the scene and the screen and leaves the ZDO alive.
        private static bool DropInstanceKeepZdo(ZNetView view)
        {
            var zdo = view.GetZDO();
            // This reads the scene's private instance map by reflection. A missing field returns
            // false before anything is changed.
            var dict = HarmonyLib.AccessTools.Field(typeof(ZNetScene), "m_instances")
                          ?.GetValue(ZNetScene.instance) as System.Collections.IDictionary;
            if (zdo == null || dict == null) return false;
            // The view lets go of its ZDO first, so destroying the object leaves the ZDO in place.
            view.ResetZDO();
            // Without this the scene would still map the ZDO to the destroyed object.
            dict.Remove(zdo);
            UnityEngine.Object.Destroy(view.gameObject);
            return true;
        }

        private static void CatchUp(ZDO z, Character c, Watch w, Vector3 pos, long me)
        {
            float d;
            HubInfo hub = HubRegistry.Nearest(me, pos, out d);
            // No hub, or already on it: nothing moves.
            if (hub == null || d <= 0f) return;
            // Flattened so the step is purely horizontal.
            Vector3 step = hub.Pos - pos; step.y = 0f;
            Vector3 to = pos + step.normalized * FrozenRules.CatchUpStep(d);
            if (ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(ZoneSystem.GetZone(to)))
                to.y = ZoneSystem.instance.GetGroundHeight(to) + 0.5f;
            else
                to.y = pos.y; // zone not loaded: the height is kept
            // Ownership is taken before the position is written.
            if (!z.IsOwner()) z.SetOwner(ZDOMan.GetSessionID());
            z.SetPosition(to);
            if (c != null) c.transform.position = to;
            // The stored position follows the jump. Otherwise the next check would read the jump
            // as movement, reset the stage and end the catch-up.
            w.Pos = to;
            ModLog.Decision("TrollFrozenWatch.catchUp", "moved " + FrozenRules.CatchUpStep(d).ToString("F0") + " m toward " + hub.Name,
                            "from " + pos.ToString("F0") + " to " + to.ToString("F0") + ", " + d.ToString("F0") + " m from the hub");
        }

        private static void Tell(Watch w, Vector3 pos, float still)
        {
            // An empty id finds no entry, and the notice then says "Troll".
            var info = TrollRegistry.Peek().Find(k => k.Id == w.SttId);
            string name = info != null ? info.Shown(k => Loc.T(k)) : "Troll";
            Notify.Show(Loc.T("stevethetroll_troll_stuck", name,
                pos.x.ToString("0"), pos.z.ToString("0"), still.ToString("0")), Notify.Kind.Farm);
        }
    }
}

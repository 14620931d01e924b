using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace SteveTheTroll.Features.Trolls.Combat.Infrastructure
{
    // A tamed troll of the local player does not swing while it stands inside a no-hit circle: around the player's bed (custom spawn point) and around every known hub.
    // The hub circle's radius is derived from the no-hit radius plus the reach of the hub's walls.
    internal static class TrollNoHit
    {
        /// <summary>
        /// Circles hands out this same list every time; its contents are replaced on the next call,
        /// so callers must not hold on to it.
        /// </summary>
        private static readonly System.Collections.Generic.List<Domain.NoHitCircle> CircleBuffer = new System.Collections.Generic.List<Domain.NoHitCircle>();
        private static float _nextLog;
        private static int _blocked;

        // The player's custom spawn point, if one is set.
        internal static bool Bed(out Vector3 bed)
        {
            // Zero when there is no custom spawn point.
            bed = Vector3.zero;
            var profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            if (profile == null || !profile.HaveCustomSpawnPoint()) return false;
            bed = profile.GetCustomSpawnPoint();
            return true;
        }

        /// <summary>
        /// Temporarily disables player hub ring collection for hermetic tests that
        /// need to observe the creature-taking region without discovered hubs
        /// changing the measured radius between status and attack calls.
        /// </summary>
        internal static bool HubRingsOffForTests { get; set; }

        // Every no-hit circle: the bed plus the hub rings.
        internal static System.Collections.Generic.List<Domain.NoHitCircle> Circles()
        {
            CircleBuffer.Clear();
            var r = Configuration.ModSettings.NoHitRadius.Value;
            // Mod off or a radius of zero or less means no circle anywhere, hubs included.
            if (!Configuration.ModSettings.On || r <= 0f) return CircleBuffer;
            // Circles lie on the x/z plane; height is ignored.
            if (Bed(out var bed)) CircleBuffer.Add(new Domain.NoHitCircle(bed.x, bed.z, r));
            // Tests drop only the hub rings; the bed circle stays.
            if (HubRingsOffForTests) return CircleBuffer;
            // All hubs share one radius, built from the no-hit radius and a wall reach of 15.5.
            var hubRadius = Domain.NoHitRules.HubCircleRadius(r, 15.5f);
            foreach (var hub in Hubs.Infrastructure.HubRegistry.All(false)) CircleBuffer.Add(new Domain.NoHitCircle(hub.Pos.x, hub.Pos.z, hubRadius));
            return CircleBuffer;
        }

        internal static bool InsideAny(System.Collections.Generic.IReadOnlyList<Domain.NoHitCircle> circles, Vector3 pos) => Domain.NoHitRules.InsideAny(circles, pos.x, pos.z);

        // Whether a position lies within the given radius of the bed, on the ground plane.
        internal static bool Inside(Vector3 bed, Vector3 pos, float radius) => Domain.NoHitRules.Inside(bed.x, bed.z, pos.x, pos.z, radius);

        // A position is inside a no-hit circle.
        internal static bool InZone(Vector3 pos) => InsideAny(Circles(), pos);

        // Blocks the swing of the local player's own troll while it stands in a no-hit circle.
        internal static class NoSwing
        {
            /// <summary>
            /// Harmony prefix: returning false skips the patched Humanoid method and the caller
            /// gets __result = false; returning true lets it run as usual.
            /// </summary>
            internal static bool Prefix(Humanoid __instance, ref bool __result)
            {
                // Untamed creatures, non-trolls and other players' trolls swing normally.
                if (__instance == null || !__instance.IsTamed() || !Taming.Infrastructure.TrollTaming.IsTroll(__instance)) return true;
                var me = Player.m_localPlayer;
                if (me == null || Taming.Infrastructure.TrollTaming.Owner(__instance) != me.GetPlayerID() || !InZone(__instance.transform.position)) return true;
                __result = false;
                _blocked++;
                if (Time.time >= _nextLog)
                {
                    // At most one line every 10 s; _blocked counts every stopped swing in the
                    // session.
                    _nextLog = Time.time + 10f;
                    ModLog.Verbose("TrollNoHit: " + Taming.Infrastructure.TrollTaming.Tag(__instance) + " is within " + Configuration.ModSettings.NoHitRadius.Value.ToString("0") + " m of the bed or " + Configuration.ModSettings.NoHitRadius.Value.ToString("0") + " m of a hub's walls - no swing (" + _blocked + " swing(s) stopped so far)");
                }
                return false;
            }
        }
    }
}

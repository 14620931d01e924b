using HarmonyLib;
using System;
using System.Collections.Generic;
using KydlCore.Common;
using UnityEngine;

namespace SteveTheTroll.Testing.TestHooks
{
    /// <summary>
    /// Test-support hooks: arena layout, terrain and creature clearing and the
    /// player's viewpoint. The general arena placement lives in KydlCore.
    /// </summary>
    internal static class ArenaTestHooks
    {
        private static bool _known;
        private static Vector3 _start, _spot;
        private static bool _further;
        private static Vector3 _furtherSpot;

        /// <summary>
        /// Puts the player at the shared arena spot (KydlCore.Common.TestArena)
        /// and reports where it is relative to the lab start.
        /// </summary>
        [TestHook("stt.arena")]
        private static string Arena()
        {
            var me = Player.m_localPlayer;
            if (me == null) return "no player";
            MovePlayer(me);
            return "arena at " + _spot.ToString("F0")
                 + ", " + Flat(me.transform.position - _start).ToString("F0")
                 + " m from the lab start, god mode " + me.InGodMode();
        }

        /// <summary>
        /// Moves the player to the shared arena spot and remembers the spot
        /// and the lab start. Used by several hooks; not a hook itself.
        /// </summary>
        internal static Vector3 MovePlayer(Player p)
        {
            // The arena spot itself comes from TestArena; this class only remembers it for its own
            // distance checks.
            string desc = TestArena.MovePlayer();
            _spot = TestArena.Spot;
            // The lab start is shared through the AppDomain; without it the spot itself is used,
            // so distances from the start read 0.
            object st = AppDomain.CurrentDomain.GetData("Kydl.TestArena.Start");
            _start = st is Vector3 s ? s : _spot;
            // Logs the layout only on the first move.
            if (!_known) ModLog.Info("ArenaTestHooks: shared arena - lab start " + _start.ToString("F0") + ", our spot " + _spot.ToString("F0"));
            _known = true;
            // The player must end up within 0.5 m of the spot horizontally.
            ModLog.Check("ArenaTestHooks: player on the arena spot", Flat(p.transform.position - _spot), 0, 0.5, "m");
            ModLog.Verbose("ArenaTestHooks: " + desc);
            return _spot;
        }

        /// <summary>
        /// Moves the player <paramref name="metres"/> further outward from the
        /// lab start, on the ground. The new spot also counts as part of the
        /// arena.
        /// </summary>
        [TestHook("stt.arenaFurther")]
        private static Vector3 Further(float metres)
        {
            var me = Player.m_localPlayer;
            // Makes sure _spot and _start are set before a direction is taken from them.
            if (!_known) MovePlayer(me);
            // If the spot equals the lab start, the direction is zero and the player stays at the
            // spot.
            var dir = _spot - _start; dir.y = 0; dir.Normalize();
            var to = _spot + dir * metres;
            // Lifts the player 0.2 m above the ground so they do not start inside it.
            to.y = ZoneSystem.instance.GetGroundHeight(to) + 0.2f;
            // The new spot also counts as arena for InArena.
            _further = true; _furtherSpot = to;
            Place(me, to, Quaternion.identity);
            ModLog.Info("ArenaTestHooks: player " + metres.ToString("F0") + " m further out at " + to.ToString("F0") + " (stands at " + me.transform.position.ToString("F0") + "), facing +z");
            return me.transform.position;
        }

        /// <summary>
        /// Destroys trees, logs, rocks and other destructibles (not pieces or
        /// characters) within [radius] of the player, so the test clears its
        /// own stage.
        /// </summary>
        [TestHook("stt.clearAround")]
        private static int ClearAround(float radius)
        {
            var me = Player.m_localPlayer;
            int gone = 0;
            // Scans every networked object in the scene, so the cost grows with the number loaded.
            foreach (var z in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
            {
                if (z == null || !z.IsValid()) continue;
                var go = z.gameObject;
                if (Flat(go.transform.position - me.transform.position) > radius) continue;
                // Buildings and creatures can have a Destructible too, so those are left out of
                // the last test.
                if (go.GetComponent<TreeBase>() != null || go.GetComponent<TreeLog>() != null || go.GetComponent<MineRock>() != null || go.GetComponent<MineRock5>() != null
                    || (go.GetComponent<Destructible>() != null && go.GetComponent<Piece>() == null && go.GetComponent<Character>() == null))
                {
                    // Claims ownership first, since the game only lets the owner destroy a
                    // networked object.
                    z.ClaimOwnership();
                    ZNetScene.instance.Destroy(go);
                    gone++;
                }
            }
            ModLog.Info("ArenaTestHooks: " + gone + " tree(s) / bush(es) / rock(s) removed within " + radius.ToString("F0") + " m of the player");
            return gone;
        }

        /// <summary>Moves the player by (dx, dz), onto the ground there.</summary>
        [TestHook("stt.stepAside")]
        private static Vector3 StepAside(float dx, float dz)
        {
            var me = Player.m_localPlayer;
            var to = me.transform.position + new Vector3(dx, 0, dz);
            to.y = ZoneSystem.instance.GetGroundHeight(to) + 0.2f;
            Place(me, to, Quaternion.identity);
            ModLog.Info("ArenaTestHooks: player stepped aside to " + to.ToString("F0"));
            return to;
        }

        /// <summary>
        /// Picks, of 16 directions from the arena spot, the one that stays dry
        /// for [metres] with the smallest height step every 10 m (terrain only,
        /// obstacles are not checked) and teleports the player to its end.
        /// </summary>
        [TestHook("stt.clearRoute")]
        private static string ClearRoute(float metres)
        {
            var me = Player.m_localPlayer;
            if (!_known) MovePlayer(me);
            var world = WorldGenerator.instance;
            float water = ZoneSystem.instance.m_waterLevel;
            int best = -1;
            float bestStep = float.MaxValue;
            // Takes 16 directions 22.5 degrees apart, starting at +x and turning toward +z.
            for (int dir = 0; dir < 16; dir++)
            {
                float angle = dir * Mathf.PI * 2f / 16f;
                var way = new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle));
                float steepest = 0f, last = world.GetHeight(_spot.x, _spot.z);
                bool wet = false;
                // Samples every 10 m; the 0.1 tolerance keeps the last sample despite float
                // rounding, e.g. 50 m gives 10, 20, 30, 40, 50.
                for (float d = 10f; d <= metres + 0.1f; d += 10f)
                {
                    var at = _spot + way * d;
                    float h = world.GetHeight(at.x, at.z);
                    // Ground less than 0.5 m above the water level counts as wet and rules out the
                    // whole direction.
                    if (h < water + 0.5f) { wet = true; break; }
                    steepest = Mathf.Max(steepest, Mathf.Abs(h - last));
                    last = h;
                }
                // The strict comparison means a tie keeps the lower direction index.
                if (!wet && steepest < bestStep) { bestStep = steepest; best = dir; }
            }
            if (best < 0) throw new Exception("no dry direction of " + metres.ToString("F0") + " m from the arena spot");
            float bestAngle = best * Mathf.PI * 2f / 16f;
            var to = _spot + new Vector3(Mathf.Cos(bestAngle), 0, Mathf.Sin(bestAngle)) * metres;
            // Uses generated terrain height, which ignores terrain edits, plus 1 m of clearance.
            to.y = world.GetHeight(to.x, to.z) + 1f;
            _further = true; _furtherSpot = to;
            me.TeleportTo(to, Quaternion.identity, true);
            string what = "terrain-only route (heights and water; obstacles not checked) " + metres.ToString("F0") + " m, direction " + best + " of 16, steepest 10 m step " + bestStep.ToString("F1") + " m, player to " + to.ToString("F0");
            ModLog.Info("ArenaTestHooks: " + what);
            return what;
        }

        /// <summary>Removes the wild (untamed, living, non-player) creatures within [radius] of the player.</summary>
        [TestHook("stt.clearMobs")]
        internal static int ClearMobs(float radius)
        {
            var me = Player.m_localPlayer;
            int gone = 0;
            // Works on a copy because destroying characters while looping could change the game's
            // own list.
            foreach (var c in new List<Character>(Character.GetAllCharacters()))
            {
                if (c == null || c.IsPlayer() || c.IsTamed() || c.IsDead()) continue;
                if (Flat(c.transform.position - me.transform.position) > radius) continue;
                var z = c.GetComponent<ZNetView>();
                if (z == null || !z.IsValid()) continue;
                z.ClaimOwnership();
                ZNetScene.instance.Destroy(c.gameObject);
                gone++;
            }
            ModLog.Info("ArenaTestHooks: " + gone + " wild creature(s) removed within " + radius.ToString("F0") + " m of the player");
            return gone;
        }

        /// <summary>
        /// Counts the wild creatures around the player: not players, not
        /// anything already tamed, not the dead.
        /// </summary>
        [TestHook("stt.wildMobsNear")]
        private static int WildMobsNear(float radius)
        {
            var me = Player.m_localPlayer;
            int n = 0;
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null || c.IsPlayer() || c.IsTamed() || c.IsDead()) continue;
                if (Flat(c.transform.position - me.transform.position) > radius) continue;
                n++;
            }
            return n;
        }

        /// <summary>
        /// Points the player's view at a point [height] metres above another
        /// object's root. Returns the resulting pitch in degrees.
        /// </summary>
        [TestHook("stt.lookAt")]
        private static float LookAt(GameObject target, float height)
        {
            var me = Player.m_localPlayer;
            var aim = target.transform.position + Vector3.up * height - me.GetEyePoint();
            me.SetLookDir(aim.normalized, 0);
            // Clamping keeps Asin in range when float rounding puts the y component just past 1.
            float pitch = Mathf.Asin(Mathf.Clamp(aim.normalized.y, -1f, 1f)) * Mathf.Rad2Deg;
            ModLog.Info("ArenaTestHooks: player looks at " + target.name + " " + height.ToString("F1") + " m above its root, " + aim.magnitude.ToString("F1") + " m from the eyes, pitch " + pitch.ToString("F0"));
            return pitch;
        }

        /// <summary>
        /// Sets the player's god mode (Character.InGodMode, public) if it
        /// differs. Returns the state in force.
        /// </summary>
        [TestHook("stt.godMode")]
        private static bool GodMode(bool on)
        {
            var me = Player.m_localPlayer;
            // Sets god mode only when it differs, so a test can call this repeatedly with the same
            // value.
            if (me.InGodMode() != on) me.SetGodMode(on);
            ModLog.Info("ArenaTestHooks: god mode " + me.InGodMode());
            return me.InGodMode();
        }

        /// <summary>The player's altitude high-water-mark, which only resets on landing.</summary>
        private static readonly AccessTools.FieldRef<Character, float> MaxAirAltitude = AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude");

        /// <summary>
        /// Puts the player at [to] *now*, without the sequence the game uses
        /// for its own teleports, and resets the fall altitude so no fall
        /// damage follows.
        /// </summary>
        internal static void Place(Player p, Vector3 to, Quaternion rot)
        {
            var body = p.GetComponent<Rigidbody>();
            // The body is moved as well as the transform, and its velocity cleared, so physics
            // neither pulls the player back nor carries old speed.
            if (body != null) { body.linearVelocity = Vector3.zero; body.position = to; body.rotation = rot; }
            p.transform.position = to; p.transform.rotation = rot;
            p.SetLookDir(rot * Vector3.forward, 0);
            // Sets the fall high-water mark to the new height, so landing there counts as no fall.
            MaxAirAltitude(p) = to.y;
            // Moves the network reference point so the zones around the new spot load.
            ZNet.instance.SetReferencePosition(to);
        }

        internal static bool InArena(Vector3 at, float metres)
        {
            // Before any arena move nothing counts as arena.
            if (!_known) return false;
            var me = Player.m_localPlayer;
            return Flat(at - _spot) <= metres
                   || _further && Flat(at - _furtherSpot) <= metres
                   || me != null && Flat(at - me.transform.position) <= metres;
        }

        private static float Flat(Vector3 v) { v.y = 0; return v.magnitude; }
    }
}

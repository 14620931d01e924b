using System;
using System.Collections.Generic;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace SteveTheTroll.Testing.TestHooks
{
    /// <summary>What a test needs from the world, all through the launch file.</summary>
    internal static class ArenaTestHooks
    {
        /// <summary>
        /// False until MovePlayer has run. InArena answers false before then.
        /// </summary>
        private static bool _known;
        private static Vector3 _start, _spot;
        private static bool _further;
        private static Vector3 _furtherSpot;

        internal static bool Known { get { return _known; } }

        internal static Vector3 Spot { get { return _spot; } }

        /// <summary>Moves the local player onto the shared arena spot.</summary>
        [TestHook("stt.arena")]
        private static string Arena()
        {
            var p = Player.m_localPlayer;
            if (p == null) { return "no player"; }
            MovePlayer(p);   // also refreshes _spot and _start from the shared arena
            return "arena at " + _spot.ToString("F0") + ", " + Flat(p.transform.position - _start).ToString("F0") +
                   " m from the lab start, god mode " + p.InGodMode();
        }

        /// <summary>Puts the player on the shared arena spot and remembers the spot and the lab start locally.</summary>
        internal static Vector3 MovePlayer(Player p)
        {
            var cleared = TestArena.MovePlayer();
            _spot = TestArena.Spot;
            // Shared across the AppDomain. When the entry is absent or not a Vector3, the start
            // falls back to the spot.
            var start = AppDomain.CurrentDomain.GetData("Kydl.TestArena.Start");
            _start = start is Vector3 ? (Vector3)start : _spot;
            if (!_known) { ModLog.Info("ArenaTestHooks: shared arena - lab start " + _start.ToString("F0") + ", our spot " + _spot.ToString("F0")); }
            _known = true;
            // Horizontal distance must be 0 within 0.5 m.
            ModLog.Check("ArenaTestHooks: player on the arena spot", Flat(p.transform.position - _spot), 0d, 0.5d, "m");
            ModLog.Verbose("ArenaTestHooks: " + cleared);
            return _spot;
        }

        /// <summary>Moves the player the given distance further out, along the line from the lab start through
        ///   the arena spot, facing +z.</summary>
        [TestHook("stt.arenaFurther")] private static Vector3 Further(float metres)
        {
            var player = Player.m_localPlayer;
            if (!_known) { MovePlayer(player); }
            // If _start equals _spot, away has zero length. Normalize then leaves it zero, and the
            // player lands on the spot itself.
            var away = _spot - _start;
            away.y = 0f;
            away.Normalize();
            var spot = _spot + away * metres;
            // 0.2 m above ground keeps the feet out of the terrain.
            spot.y = ZoneSystem.instance.GetGroundHeight(spot) + 0.2f;
            // Remembered so InArena also counts this spot.
            _further = true;
            _furtherSpot = spot;
            Place(player, spot, Quaternion.identity);
            ModLog.Info("ArenaTestHooks: player " + metres.ToString("F0") + " m further out at " + spot.ToString("F0") +
                        " (stands at " + player.transform.position.ToString("F0") + "), facing +z");
            // Returns where the player actually stands, which the log compares with the target.
            return player.transform.position;
        }

        /// <summary>Destroys trees, logs, rocks and destructibles that are neither pieces nor characters within
        ///   radius of the player. Ownership is claimed before each Destroy.</summary>
        [TestHook("stt.clearAround")] private static int ClearAround(float radius)
        {
            var p = Player.m_localPlayer;
            var removed = 0;
            foreach (var v in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
            {
                if (v == null || !v.IsValid()) { continue; }
                var go = v.gameObject;
                // Horizontal distance only. Height is ignored.
                if (Flat(go.transform.position - p.transform.position) > radius) { continue; }
                // Trees, logs and both rock kinds always go. A plain Destructible goes only if it
                // is neither a Piece nor a Character.
                if (go.GetComponent<TreeBase>() == null && go.GetComponent<TreeLog>() == null &&
                    go.GetComponent<MineRock>() == null && go.GetComponent<MineRock5>() == null &&
                    (go.GetComponent<Destructible>() == null || go.GetComponent<Piece>() != null ||
                     go.GetComponent<Character>() != null)) { continue; }
                // Ownership is taken first so this peer owns the ZDO it destroys, as in
                // RemoveWildMobs.
                v.ClaimOwnership();
                ZNetScene.instance.Destroy(go);
                removed++;
            }
            ModLog.Info("ArenaTestHooks: " + removed + " tree(s) / bush(es) / rock(s) removed within " + radius.ToString("F0") + " m of the player");
            return removed;
        }

        /// <summary>Steps the player by the given offset, with the feet put back on the ground.</summary>
        [TestHook("stt.stepAside")] private static Vector3 StepAside(float dx, float dz)
        {
            var p = Player.m_localPlayer;
            var to = p.transform.position + new Vector3(dx, 0f, dz);
            to.y = ZoneSystem.instance.GetGroundHeight(to) + 0.2f;
            Place(p, to, Quaternion.identity);
            ModLog.Info("ArenaTestHooks: player stepped aside to " + to.ToString("F0"));
            return to;
        }

        /// <summary>Arms the watch that keeps the way to the hub clear within <paramref name="halfWidth"/>
        ///   and reports what its first sweep removed.</summary>
        [TestHook("stt.keepRouteClear")]
        private static int KeepRouteClear(float halfWidth)
        {
            var player = Player.m_localPlayer;
            if (!_known) { MovePlayer(player); }
            var removed = RouteClearWatch.Arm(player, halfWidth);
            ModLog.Info(string.Format("ArenaTestHooks: route kept clear within {0:F0} m of the way to the hub, " +
                "first sweep removed {1}", halfWidth, removed));
            return removed;
        }

        /// <summary>Checks 16 headings from the arena spot. Of those whose terrain stays above water for the
        ///   whole of <paramref name="metres"/>, it picks the one whose steepest 10 m step is smallest and
        ///   teleports the player to its end. Obstacles are not checked.</summary>
        [TestHook("stt.clearRoute")]
        private static string ClearRoute(float metres)
        {
            var player = Player.m_localPlayer;
            if (!_known) { MovePlayer(player); }

            // Headings are 22.5° apart and sampled every 10 m. For metres = 95, samples fall at 10
            // to 90 m, so the last 5 m is never sampled.
            const int Headings = 16, Step = 10;
            var w = WorldGenerator.instance;
            var water = ZoneSystem.instance.m_waterLevel;
            int firstDry = -1;              // the smallest steepest step, and so the least-ruined line
            var firstDrySteepest = float.MaxValue;
            for (var i = 0; i < Headings; i++)
            {
                var angle = i * Mathf.PI * 2f / Headings;
                var direction = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                var steepest = 0f;
                // The first step is measured from the spot's own height to the 10 m sample.
                var prev = w.GetHeight(_spot.x, _spot.z);
                var wet = false;
                // The +0.1 m lets the final sample at exactly metres be taken despite float sums.
                // For example, 100 m samples at 100.
                for (var d = (float)Step; d <= metres + 0.1f; d += Step)
                {
                    var p = _spot + direction * d;
                    var h = w.GetHeight(p.x, p.z);
                    // Any sample under 0.5 m above water rules the whole heading out.
                    if (h < water + 0.5f) { wet = true; break; }
                    steepest = Mathf.Max(steepest, Mathf.Abs(h - prev));
                    prev = h;
                }
                if (wet) { continue; }
                // Strict less-than keeps the lowest index on ties.
                if (steepest < firstDrySteepest) { firstDrySteepest = steepest; firstDry = i; }
            }
            // Only reached when all 16 headings hit water.
            if (firstDry < 0) { throw new Exception("no dry direction of " + metres.ToString("F0") + " m from the arena spot"); }
            var best = firstDry * Mathf.PI * 2f / Headings;
            var to = _spot + new Vector3(Mathf.Cos(best), 0f, Mathf.Sin(best)) * metres;
            // Lands 1 m above the generated height of the end point.
            to.y = w.GetHeight(to.x, to.z) + 1f;
            // Remembered, so InArena also counts the spot the player was sent to.
            _further = true;
            _furtherSpot = to;
            player.TeleportTo(to, Quaternion.identity, true);
            var summary = "terrain-only route (heights and water; obstacles not checked) " + metres.ToString("F0") +
                " m, direction " + firstDry + " of " + Headings + ", steepest " + Step + " m step " +
                firstDrySteepest.ToString("F1") + " m, player to " + to.ToString("F0");
            ModLog.Info("ArenaTestHooks: " + summary);
            return summary;
        }

        [TestHook("stt.clearMobs")]
        internal static int ClearMobs(float radius)
        {
            var names = new List<string>();
            var removed = RemoveWildMobs(Player.m_localPlayer, radius, names);
            ModLog.Info("ArenaTestHooks: " + removed + " wild creature(s) removed within " + radius.ToString("F0") +
                " m of the player" + (removed > 0 ? " (" + string.Join(", ", names) + ")" : ""));
            return removed;
        }

        /// <summary>One sweep, shared by the hook and the watch. It removes living, untamed creatures other
        ///   than players within radius of the player, claiming ownership first.</summary>
        internal static int RemoveWildMobs(Player player, float radius, List<string> names)
        {
            var removed = 0;
            // Iterates a copy, since destroying characters can change the game's list mid-loop.
            foreach (var c in new List<Character>(Character.GetAllCharacters()))
            {
                // Players, tamed creatures and the dead are left alone.
                if (c == null || c.IsPlayer() || c.IsTamed() || c.IsDead()) { continue; }
                if (Flat(c.transform.position - player.transform.position) > radius) { continue; }
                var nview = c.GetComponent<ZNetView>();
                if (nview == null || !nview.IsValid()) { continue; }
                // names may be null when the caller wants only the count.
                if (names != null) { names.Add(c.name); }
                nview.ClaimOwnership();
                ZNetScene.instance.Destroy(c.gameObject);
                removed++;
            }
            return removed;
        }

        [TestHook("stt.keepMobsClear")]
        private static int KeepMobsClear(float radius)
        {
            // The spawn block is armed before the first sweep, so new spawns are skipped from the
            // start.
            MobSpawnBlock.Arm(radius);
            var removed = MobClearWatch.Arm(Player.m_localPlayer, radius);
            ModLog.Info(string.Format("ArenaTestHooks: arena kept free of wild creatures within {0:F0} m of the player " +
                "(game spawns skipped, sweep every 0.5 s), first sweep removed {1}", radius, removed));
            return removed;
        }

        [TestHook("stt.blockSpawns")]
        private static float BlockSpawns(float radius)
        {
            MobSpawnBlock.Arm(radius);
            ModLog.Info(string.Format("ArenaTestHooks: the game's own creature spawns within {0:F0} m of the player are " +
                "skipped (until stt.reset or {1:F0} s)", radius, 180f));
            return radius;
        }

        /// <summary>Logs each wild creature still within <paramref name="radius"/> of the player. The log shows
        ///   its distance, ownership, time since spawn and ZDO, and the spawn block's state. Returns the count.</summary>
        [TestHook("stt.wildMobsNear")]
        private static int WildMobsNear(float radius)
        {
            var player = Player.m_localPlayer;
            var count = 0;
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null || c.IsPlayer() || c.IsTamed() || c.IsDead()) { continue; }
                if (Flat(c.transform.position - player.transform.position) > radius) { continue; }
                count++;
                var nview = c.GetComponent<ZNetView>();
                var since = "?";
                var baseAi = c.GetComponent<BaseAI>();
                // "?" is shown when the creature has no BaseAI.
                if (baseAi != null) { since = baseAi.GetTimeSinceSpawned().TotalSeconds.ToString("F1") + " s"; }
                ModLog.Info(string.Format("ArenaTestHooks: wild creature left within {0:F0} m: {1} at {2:F1}, {3:F1} m from the player, " +
                    "view valid {4}, owner {5}, since spawn {6}, ", radius, c.name, c.transform.position,
                    Flat(c.transform.position - player.transform.position),
                    nview != null && nview.IsValid(), nview != null && nview.IsValid() && nview.IsOwner(), since) +
                    string.Format("ZDO {0}, block active {1} ({2} skipped), frame {3}",
                    nview != null && nview.IsValid() ? nview.GetZDO().m_uid.ToString() : "-",
                    MobSpawnBlock.Active, MobSpawnBlock.Blocked, UnityEngine.Time.frameCount));
            }
            return count;
        }

        /// <summary>Turns the player to look at a point <paramref name="height"/> metres above the target's root,
        ///   logs the distance from the eyes, and returns the pitch in degrees.</summary>
        [TestHook("stt.lookAt")] private static float LookAt(GameObject target, float height)
        {
            var p = Player.m_localPlayer;
            var toward = target.transform.position + Vector3.up * height - p.GetEyePoint();
            p.SetLookDir(toward.normalized, 0f);
            // Pitch is positive upward. The clamp keeps Asin in range despite rounding. For
            // example, y = 0.5 gives 30°.
            var pitch = Mathf.Asin(Mathf.Clamp(toward.normalized.y, -1f, 1f)) * Mathf.Rad2Deg;
            ModLog.Info("ArenaTestHooks: player looks at " + target.name + " " + height.ToString("F1") +
                " m above its root, " + toward.magnitude.ToString("F1") + " m from the eyes, pitch " + pitch.ToString("F0"));
            return pitch;
        }

        [TestHook("stt.godMode")]
        private static bool GodMode(bool on)
        {
            var p = Player.m_localPlayer;
            // Only toggles when the state differs, so calling twice with the same value is
            // harmless.
            if (p.InGodMode() != on) { p.SetGodMode(on); }
            ModLog.Info("ArenaTestHooks: god mode " + p.InGodMode());
            return p.InGodMode();
        }

        /// <summary>Moves the player to the spot by setting the rigidbody, the transform and the look direction.
        ///   It also resets the fall altitude and re-centres the network reference position.</summary>
        internal static void Place(Player p, Vector3 to, Quaternion rot)
        {
            var rb = p.GetComponent<Rigidbody>();
            if (rb != null)
            {
                // Velocity is zeroed so no momentum carries over. Rigidbody and transform are both
                // set so they agree in this frame.
                rb.linearVelocity = Vector3.zero; rb.position = to; rb.rotation = rot;
            }
            p.transform.position = to; p.transform.rotation = rot;
            p.SetLookDir(rot * Vector3.forward, 0f);
            // The move is not taken as a fall from the old height.
            MaxAirAltitude(p) = to.y;
            // Zones around the new spot become the ones the network keeps loaded.
            ZNet.instance.SetReferencePosition(to);
        }

        internal static bool InArena(Vector3 at, float metres)
        {
            if (!_known) { return false; }
            var p = Player.m_localPlayer;
            // Inside if within metres of the arena spot, the further spot once one is set, or the
            // player's current position. && binds before ||.
            return Flat(at - _spot) <= metres || _further && Flat(at - _furtherSpot) <= metres ||
                p != null && Flat(at - p.transform.position) <= metres;
        }

        /// <summary>
        /// Horizontal distance, with y ignored.
        /// </summary>
        private static float Flat(Vector3 v) { v.y = 0f; return v.magnitude; }

        /// <summary>
        /// Gives direct access to the private field Place writes.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, float> MaxAirAltitude =
            AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude");
    }
}

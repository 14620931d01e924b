using System;
using System.IO;
using KydlCore.Common;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using SteveTheTroll.Configuration;
using SteveTheTroll.Features.Riding.Domain;
using SteveTheTroll.Features.Trolls.Registry.Infrastructure;
using SteveTheTroll.Features.Trolls.Taming.Infrastructure;

namespace SteveTheTroll.Features.Riding.Infrastructure
{
    /// <summary>
    /// One ride at a time.
    /// </summary>
    internal static class RideSession
    {
        /// <summary>The troll's ZDO key that says who rides it - the rider's player id,
        /// zero when nobody rides.</summary>
        internal const string RiderKey = "STT_rider";

        private static Character _troll;
        private static TrollSaddle _saddle;
        private static HalterVisual _visual;
        /// <summary>
        /// Set while End runs, so a nested call to End returns at once instead of tearing down
        /// twice.
        /// </summary>
        private static bool _ending;

        /// <summary>The troll under a saddle, or null when nobody rides.</summary>
        internal static Character Troll { get { return _troll != null && !_troll.IsDead() ? _troll : null; } }

        /// <summary>
        /// Compares the raw field, so a dead troll still counts as ridden until End runs, unlike
        /// Troll.
        /// </summary>
        internal static bool IsRidden(Character c) { return c != null && _troll == c; }

        /// <summary>Pins the name tag of the ridden troll at a fixed height above its root
        /// instead of the anchor the game picked.</summary>
        internal static void NameTag(Character c, ref Vector3 top)
        {
            // For any other character, or without a halter, the game's anchor is left unchanged.
            if (_troll == null || c != _troll || _visual == null) { return; }
            Vector3 pin = c.transform.position + Vector3.up * _visual.TopOffset;
            // Checked first so the log text is not built every frame.
            if (ModLog.IsDue("RideNameTag", 3.0))
            {
                ModLog.Every("RideNameTag", 3.0, "RideNameTag: the game's anchor is " + (top.y - c.transform.position.y).ToString("F2")
                    + " m above the troll's root (sideways " + Vector2.Distance(new Vector2(top.x, top.z),
                    new Vector2(c.transform.position.x, c.transform.position.z)).ToString("F2") + " m), the tag is glued " + _visual.TopOffset.ToString("F2") + " m above it");
            }
            top = pin;
        }

        /// <summary>The ridden troll's InstanceID, zero when nobody rides.</summary>
        internal static int RidingId() { return Troll != null ? Troll.GetInstanceID() : 0; }

        internal static long RiderOf(Character troll)
        {
            ZDO z = TrollTaming.Zdo(troll);
            // Zero when the troll has no ZDO or the key was never set.
            return z != null ? z.GetLong(RiderKey, 0L) : 0L;
        }

        private static string FilePath()
        {
            // One file in the BepInEx config folder for all players; the content says whose ride
            // it was.
            return Path.Combine(Paths.ConfigPath, MountFile.FileName);
        }

        /// <summary>True when the ride started.</summary>
        internal static bool Mount(Player p, Character troll)
        {
            // Only one ride at a time: a second mount is refused while Troll is set.
            if (p == null || troll == null || Troll != null)
            {
                ModLog.Warn("RideSession.Mount refused: player " + (p != null) + ", troll " + (troll != null) + ", already riding " + (Troll != null));
                return false;
            }

            HalterVisual visual = HalterVisual.Attach(troll, p);
            // Nothing has changed yet, so there is nothing to undo.
            if (visual == null) { return false; }

            // If no seat can be found, the rider id must not be written either, or the troll
            // would be left marked as ridden by a rider that never sits on it.
            TrollSaddle saddle = troll.GetComponent<TrollSaddle>() ?? troll.gameObject.AddComponent<TrollSaddle>();
            if (!saddle.Setup(troll, visual.SeatPoint))
            {
                ModLog.Warn("RideSession.Mount rolled back: the saddle found no seat on " + troll.name + " - halter and saddle removed, the troll's rider id was never written");
                visual.Remove();
                UnityEngine.Object.Destroy(saddle);
                return false;
            }
            _saddle = saddle;

            ZNetView nview = troll.GetComponent<ZNetView>();
            // Ownership is claimed before writing, so this client writes the troll's ZDO. Without
            // a valid view, the ride goes on without a rider id.
            if (nview != null && nview.IsValid())
            {
                nview.ClaimOwnership();
                nview.GetZDO().Set(RiderKey, p.GetPlayerID());
            }
            // Set only after the saddle succeeded, so a rolled-back mount never counts as ridden.
            _troll = troll;
            _visual = visual;
            // The clamp keeps the index within 0..3, so RideAnimations needs at least four
            // entries.
            p.AttachStart(visual.SeatPoint, troll.gameObject, true, false, false, ModSettings.RideAnimations[Mathf.Clamp(ModSettings.RideAnimation.Value, 0, 3)], new Vector3(0.0f, 0.5f, 0.0f));
            p.StartDoodadControl(_saddle);
            string trollId = TrollRegistry.IdOf(troll);
            // The file is written after the ride has started, and a failed write does not stop the
            // ride.
            bool written = WriteMountFile(MountFile.Write(p.GetPlayerID(), trollId));
            ModLog.Info("RideSession: mounted " + troll.name + " id " + trollId + " (mount file written " + written + ")");
            return IsRidden(troll);
        }

        /// <summary>True when the ride is gone.</summary>
        internal static bool End(Player p, EndReason reason)
        {
            if (_troll == null || _ending) { return false; }
            _ending = true;
            try
            {
                EndOutcome outcome = RideRules.End(reason);
                Character troll = _troll;
                // Cleared before teardown, so Troll and IsRidden already report no ride while the
                // rider is detached.
                _troll = null;

                // Without a player, only the rider detach is skipped; the troll is still freed and
                // the file emptied.
                if (p != null)
                {
                    p.StopDoodadControl();
                    if (p.IsAttached()) { p.AttachStop(); }
                }
                ZNetView nview = troll != null ? troll.GetComponent<ZNetView>() : null;
                if (nview != null && nview.IsValid())
                {
                    nview.GetZDO().Set(RiderKey, 0L);
                }
                if (_saddle != null) { UnityEngine.Object.Destroy(_saddle); }
                if (_visual != null) { _visual.Remove(); }
                ModLog.Info("RideSession: ended (" + reason + ") - item " + outcome + ", troll " + (troll != null ? troll.name : "gone"));
                _saddle = null;
                _visual = null;
                // Emptied on every ended ride, so only a ride that never reached End leaves the
                // file filled.
                WriteMountFile("");
                return _troll == null;
            }
            finally
            {
                // Reset even when the teardown throws, or End would refuse every later call.
                _ending = false;
            }
        }

        /// <summary>Reads the mount file. A missing file reads as empty - a locked or
        /// inaccessible one is logged and reads as empty too.</summary>
        internal static string ReadMountFile()
        {
            string path = FilePath();
            try
            {
                return File.Exists(path) ? File.ReadAllText(path) : "";
            }
            catch (IOException caught)
            {
                ModLog.Warn("RideSession.ReadMountFile: " + caught.GetType().FullName + ": " + caught.Message + " while reading SteveTheTroll.mount.txt - no relog recovery this time");
                return "";
            }
            catch (UnauthorizedAccessException caught)
            {
                ModLog.Warn("RideSession.ReadMountFile: " + caught.GetType().FullName + ": " + caught.Message + " while reading SteveTheTroll.mount.txt - no read access to the config folder, no relog recovery");
                return "";
            }
        }

        /// <summary>True when the file is empty afterwards.</summary>
        internal static bool ClearMountFile()
        {
            return WriteMountFile("");
        }

        /// <summary>Called on a loaded troll after a relog during a ride: takes ownership,
        /// clears this player's rider marker and drops the follow order. True when the
        /// marker is cleared afterwards.</summary>
        internal static bool Release(Character troll, long me)
        {
            ZNetView nview = troll != null ? troll.GetComponent<ZNetView>() : null;
            if (nview == null || !nview.IsValid())
            {
                ModLog.Warn("RideSession.Release: troll " + (troll != null ? troll.name : "null") + " has no valid ZNetView - its rider marker stays");
                return false;
            }
            nview.ClaimOwnership();
            // Only this player's marker is removed; a marker of another rider is left as it is.
            if (nview.GetZDO().GetLong(RiderKey, 0L) == me)
            {
                nview.GetZDO().Set(RiderKey, 0L);
            }
            TrollTaming.StopFollow(troll.GetComponent<MonsterAI>());
            // Also true when the marker was already zero or belonged to someone else.
            bool cleared = nview.GetZDO().GetLong(RiderKey, 0L) != me;
            ModLog.Info("RideSession: " + troll.name + " released after a relog - rider marker of this player " + (cleared ? "cleared" : "STILL THERE") + ", follow order dropped");
            return cleared;
        }

        /// <summary>True when the file holds what was asked for.</summary>
        private static bool WriteMountFile(string text)
        {
            string path = FilePath();
            try
            {
                File.WriteAllText(path, text);
            }
            catch (IOException caught)
            {
                ModLog.Warn("RideSession.WriteMountFile: " + caught.GetType().FullName + ": " + caught.Message + " while writing " + text.Length + " character(s) to SteveTheTroll.mount.txt - the file is in use or the disk refused it; the ride continues, only the relog recovery of this ride is missing");
            }
            catch (UnauthorizedAccessException caught)
            {
                ModLog.Warn("RideSession.WriteMountFile: " + caught.GetType().FullName + ": " + caught.Message + " while writing SteveTheTroll.mount.txt - no write access to the config folder; the ride continues without relog recovery");
            }
            // Judged by the file's length: for the empty text this means a zero-length file.
            // Exceptions other than these two still propagate.
            return File.Exists(path) && new FileInfo(path).Length == text.Length;
        }
    }
}

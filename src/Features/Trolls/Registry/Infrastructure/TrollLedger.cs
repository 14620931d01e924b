using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using KydlCore.Common;
using UnityEngine;
using SteveTheTroll.Configuration;
using SteveTheTroll.Features.Trolls.Registry.Domain;
using SteveTheTroll.Presentation.Notifications;
using SteveTheTroll.Ui;

namespace SteveTheTroll.Features.Trolls.Registry.Infrastructure
{
    /// <summary>
    /// The Steve list survives restarts: each world has a file. Entries of trolls no longer
    /// in the world are kept - a missing troll is evidence, not garbage.
    /// </summary>
    internal static class TrollLedger
    {
        private static readonly Stopwatch ScanClock = new Stopwatch();
        /// <summary>Seconds between writes.</summary>
        private const float WriteSeconds = 30f;
        private static float _next;
        private static string _last = "";
        private static string _worldKey = "";
        private static List<LedgerEntry> _previous = new List<LedgerEntry>();
        private static bool _reconciled;
        private static bool _read;
        /// <summary>The background scan walks every troll sector of the world - a long loop
        /// on a world with many ZDOs - so it runs in slices, once per world; only the id list
        /// is kept.</summary>
        private static List<ZDO> _scan;
        private static int _scanIndex;
        private static HashSet<string> _scanIds;
        private static float _scanDoneAt = -1f;
        private const double ScanBudgetMs = 0.5;
        /// <summary>About 20 seconds after joining, which gives the server time to load the
        /// world and spawn its sectors, the file is read back and compared with the world.</summary>
        private const float ReconcileDelay = 20f;
        private static float _joinedAt = -1f;
        /// <summary>The entries the last reconcile found missing.</summary>
        internal static List<LedgerEntry> LastMissing = new List<LedgerEntry>();
        private static bool _lastWritten;

        /// <summary>Called every frame. Reconciles once per world after the join delay and
        /// writes every 30 s. False if nothing was written.</summary>
        internal static bool Tick()
        {
            if (Player.m_localPlayer == null || ZNet.instance == null || !ModSettings.On)
            {
                _joinedAt = -1f;
                return false;
            }

            string key = WorldFolder();
            // A new world key clears all per-world state. The join time restarts the 20-second
            // reconcile delay.
            if (key != _worldKey)
            {
                _worldKey = key;
                _joinedAt = Time.time;
                _reconciled = false;
                _read = false;
                _previous = new List<LedgerEntry>();
                _last = "";
                // Per world: the previous world's scan must not end up in this one's file -
                // the slicing aborts itself when this client is no longer the server.
                _scan = null;
                _scanIds = null;
                _scanDoneAt = -1f;
            }
            // A client never waits for a scan. After the delay it reconciles with no ids, so
            // Reconcile only logs the file's entry count.
            if (!_reconciled && Time.time - _joinedAt >= ReconcileDelay && (_scanIds != null || !IsServer()))
            {
                // On the server this waits for the background scan (see ScanStep), whose ids
                // the read-back uses.
                Reconcile(false);
            }
            // _next is never reset per world. The first write of a session comes on the first
            // tick, so Build can read the file before Reconcile does.
            if (Time.time < _next) return false;
            _next = Time.time + WriteSeconds;
            // True only when new content reached the disk. Unchanged content makes WriteNow return
            // 0 and leaves _lastWritten false.
            return WriteNow() >= 0 && _last.Length > 0 && _lastWritten;
        }

        /// <summary>Writes the file right now (if the content changed).</summary>
        internal static int WriteNow()
        {
            _lastWritten = false;
            try
            {
                string json = Build(TrollRegistry.Peek());
                // Identical content skips the disk entirely, so an idle world causes no writes.
                if (json == _last) return 0;
                string path = FilePath();
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // WriteAllText overwrites whole - a file that once had more trolls leaves no
                // trailing rest; every record keeps its own line.
                File.WriteAllText(path, json, new UTF8Encoding(false));
                // _last changes only after a successful write. A failed write is retried with the
                // same content at the next interval.
                _last = json;
                _lastWritten = true;
                ModLog.Every("TrollLedger.written", 120,
                    "troll ledger written to " + Path.GetDirectoryName(path) + " (" + json.Length + " bytes)");
                return json.Length;
            }
            catch (System.Exception e)
            {
                // An unwritable directory, a vanished disk - the mod keeps running on the
                // in-memory list; the miss is logged, but never more than once per minute.
                ModLog.Every("TrollLedger.failed", 60,
                    "troll ledger not written: " + e.GetType().Name + ": " + e.Message);
                return -1;
            }
        }

        internal static string WorldFolder()
        {
            // Name plus UID keeps two worlds with the same name apart. Name "a:b" with UID 7 gives
            // folder "a_b_7".
            return Safe(ZNet.instance.GetWorldName()) + "_" + ZNet.instance.GetWorldUID();
        }

        internal static string FilePath()
        {
            return Path.Combine(Path.Combine(Path.Combine(Paths.ConfigPath, "SteveTheTroll"),
                                             WorldFolder()), "trolls.json");
        }

        /// <summary>The entries of the current world's file - nothing if the file is missing,
        /// unreadable or belongs to another world (a record there gets wrongly read back as
        /// "still missing"). The reason is empty if the file belonged; otherwise it says
        /// why nothing came back, for the log.</summary>
        internal static List<LedgerEntry> ReadFile(out string why)
        {
            why = "";
            string path = FilePath();
            if (!File.Exists(path)) { why = "no ledger file yet"; return new List<LedgerEntry>(); }
            try
            {
                string file; long uid; long playerId;
                List<LedgerEntry> entries = LedgerRules.Parse(File.ReadAllText(path, Encoding.UTF8), out file, out uid, out playerId);
                // The world name and UID stored in the file are checked against this world before
                // any entry is used.
                if (!LedgerRules.Matches(file, uid, ZNet.instance.GetWorldName(), ZNet.instance.GetWorldUID()))
                {
                    why = "the file belongs to another world (file: '" + file + "' uid " + uid + ", this world: '"
                        + ZNet.instance.GetWorldName() + "' uid " + ZNet.instance.GetWorldUID() + ") - ignored";
                    return new List<LedgerEntry>();
                }
                return entries;
            }
            catch (System.Exception e)
            {
                why = "unreadable: " + e.GetType().FullName + ": " + e.Message;
                ModLog.Warn("TrollLedger: reading " + path + " threw " + e.GetType().FullName + ": "
                    + e.Message + " - the file is ignored");
                return new List<LedgerEntry>();
            }
        }

        /// <summary>True if this client is the game's server - only the server knows every
        /// troll in the world.</summary>
        private static bool IsServer()
        {
            return ZNet.instance != null && ZNet.instance.IsServer();
        }

        /// <summary>
        /// One time per world this client is the server: walks the world's troll sectors in
        /// slices (under 0.5 ms a frame) and hands the ZDO ids to the read-back - instead of the
        /// read-back walking the whole world in one frame. True on the frame the scan finished.
        /// </summary>
        internal static bool ScanStep()
        {
            bool server = IsServer();
            if (_scan == null
                && LedgerRules.ScanDue(server, false, Time.time, _scanDoneAt, WriteSeconds))
            {
                _scan = new List<ZDO>();
                _scanIndex = 0;
            }
            if (_scan == null) return false;
            // Losing server status or the ZDO manager drops a half-done scan. Partial ids are
            // never stored.
            if (!server || ZDOMan.instance == null) { _scan = null; return false; }
            ScanClock.Restart();
            bool done = false;
            int slices = 0;
            // The budget is checked before each slice, so the last slice can run past 0.5 ms.
            // _scanIndex persists, so the next frame resumes where this one stopped.
            while (!done && ScanClock.Elapsed.TotalMilliseconds < ScanBudgetMs)
            {
                done = ZDOMan.instance.GetAllZDOsWithPrefabIterative("Troll", _scan, ref _scanIndex);
                slices++;
            }
            if (!done) return false;
            // Only the id strings outlive the scan. The ZDO list is released right after.
            HashSet<string> ids = RememberScan(IdsOf(_scan));
            ModLog.Every("TrollLedger.scan", 300,
                "TrollLedger: background world scan finished - " + ids.Count + " troll ZDO(s) (last frame "
                + slices + " slice(s), " + ScanClock.Elapsed.TotalMilliseconds.ToString("0.00") + " ms)");
            _scan = null;
            return true;
        }

        /// <summary>
        /// A null result leaves the earlier scan and its time in place, so a forced reconcile on a
        /// client does not erase them.
        /// </summary>
        private static HashSet<string> RememberScan(HashSet<string> ids)
        {
            if (ids != null)
            {
                _scanIds = ids;
                _scanDoneAt = Time.time;
            }
            return ids;
        }

        private static HashSet<string> IdsOf(List<ZDO> zdos)
        {
            HashSet<string> ids = new HashSet<string>();
            foreach (ZDO z in zdos)
            {
                // Trolls without an "stt_id" are not ledger trolls and are skipped. The set drops
                // duplicate ids.
                string id = z.GetString("stt_id", "");
                if (id.Length > 0) ids.Add(id);
            }
            return ids;
        }

        /// <summary>The ids of every Troll ZDO in this server's current world view, or null
        /// when this client is not the server. It walks the whole world in one go; the
        /// regular read-back uses the slice-wise ScanStep scan instead.</summary>
        internal static HashSet<string> ExistingIds()
        {
            if (!IsServer() || ZDOMan.instance == null) return null;
            List<ZDO> zdos = new List<ZDO>();
            int index = 0;
            // Blocks until every sector is walked, all within one frame.
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("Troll", zdos, ref index)) { /* all sectors */ }
            return IdsOf(zdos);
        }

        /// <summary>Compares the file with the world, updates the Missing lines and logs. On
        /// the server the world's troll list comes from the background scan (ScanStep), or
        /// from a full walk when forced; clients skip the read-back.</summary>
        internal static int Reconcile(bool force)
        {
            // Returns -1 when already done and not forced, 0 when the comparison was skipped,
            // otherwise the number of missing entries.
            if (!force && _reconciled) return -1;
            // Marked done before reading, so a client or a bad file is still attempted only once
            // per world.
            _reconciled = true;
            LastMissing = new List<LedgerEntry>();
            string why;
            List<LedgerEntry> records = ReadFile(out why);
            _read = true;
            // A forced run walks the world at once and stores the result as the current scan,
            // which later merges also use.
            HashSet<string> ids = force ? RememberScan(ExistingIds()) : _scanIds;
            if (ids == null)
            {
                // This client does not know every troll ZDO of the world - only the server
                // does, so nothing is compared here.
                ModLog.Info("TrollLedger: read-back skipped - this client does not know every "
                    + "troll ZDO (the server is the truth); " + records.Count
                    + " entr(ies) in the file" + (why.Length > 0 ? " (" + why + ")" : ""));
                return 0;
            }
            // The file's entries replace the in-memory list here, not only in Build.
            _previous = records;
            List<LedgerEntry> missing = LedgerRules.MissingEntries(records, ids);
            LastMissing = missing;
            List<LedgerEntry> newMissing = LedgerRules.NewlyMissing(missing);
            // Every miss is logged; the player notification names only the first newly
            // missing troll.
            ModLog.Info("TrollLedger: read-back - " + records.Count + " troll(s) in the file, " + ids.Count
                + " troll ZDO(s) in the world, " + missing.Count + " missing: " + newMissing.Count
                + " new, " + (missing.Count - newMissing.Count) + " already reported at an earlier visit"
                + (why.Length > 0 ? " (" + why + ")" : ""));
            if (newMissing.Count > 0)
            {
                StringBuilder gone = new StringBuilder("TrollLedger: " + newMissing.Count
                    + " troll(s) of the file - each is not in this world now (first time noticed): ");
                for (int i = 0; i < newMissing.Count; i++)
                {
                    LedgerEntry e = newMissing[i];
                    gone.Append(i == 0 ? "" : "; ").Append(e.Name).Append(" [").Append(e.Id).Append("] last seen at ")
                        .Append(e.X.ToString("0")).Append(" / ").Append(e.Z.ToString("0"));
                }
                ModLog.Info(gone.ToString());
            }
            if (ModLog.DebugOn)
            {
                StringBuilder still = new StringBuilder();
                // Entries already flagged Missing were reported at an earlier visit and stay in
                // the file as evidence.
                foreach (LedgerEntry e in missing)
                    if (e.Missing) still.Append(still.Length == 0 ? "" : "; ").Append(e.Name).Append(" [").Append(e.Id).Append("] since ").Append(e.MissingSince);
                if (still.Length > 0) ModLog.Verbose("TrollLedger: still missing (reported before, kept as evidence): " + still);
            }
            if (newMissing.Count > 0)
            {
                // The player is told once, right after joining.
                LedgerEntry first = newMissing[0];
                // One notification per reconcile. It gives the count of newly missing trolls and
                // the first one's name and position.
                Notify.Show(Loc.T("stevethetroll_ledger_missing",
                    newMissing.Count.ToString(), first.Name,
                    first.X.ToString("0"), first.Z.ToString("0")), Notify.Kind.Farm);
            }
            return missing.Count;
        }

        /// <summary>The file content for the current list - the entries of the last file merged
        /// with those of the registry. The file is read once per world, here if the reconcile
        /// did not do it first.</summary>
        internal static string Build(IList<TrollInfo> trolls)
        {
            // The file is read at most once per world. Whoever comes first, Build or Reconcile,
            // fills _previous.
            if (!_read) { string whyEarly; _previous = ReadFile(out whyEarly); _read = true; }
            List<LedgerEntry> current = new List<LedgerEntry>();
            foreach (TrollInfo t in trolls)
            {
                current.Add(new LedgerEntry
                {
                    Id = t.Id, Name = t.Name, X = t.X, Y = t.Y, Z = t.Z,
                    Health = t.Health, Loaded = t.Loaded,
                    Frozen = TrollFrozenWatch.IsFrozen(t.Id), Dead = t.DiedTicks > 0
                });
            }
            List<string> loaded = new List<string>();
            // Only trolls currently loaded count as seen this time. They are combined with the
            // scan ids to tell Merge which ids the world still holds.
            foreach (LedgerEntry t in current) { if (t.Loaded) loaded.Add(t.Id); }
            List<LedgerEntry> merged = LedgerRules.Merge(
                _previous, current, LedgerRules.KnownIds(_scanIds, loaded), System.DateTime.UtcNow);
            _previous = merged;
            // Without a world or player the header falls back to an empty name and 0 values.
            return LedgerRules.Format(
                ZNet.instance != null ? ZNet.instance.GetWorldName() : "",
                ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0L,
                Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L,
                merged);
        }

        private static string Safe(string world)
        {
            // A disk name cannot be an empty string.
            foreach (char c in Path.GetInvalidFileNameChars()) world = (world ?? "world").Replace(c, '_');
            return string.IsNullOrEmpty(world) ? "world" : world;
        }
    }

    /// <summary>Describes a troll ZDO's ownership for the log: owner, zones, whether the zone
    /// is loaded and inside the game's active area, the synced simulation distances and the
    /// distance from the player.</summary>
    internal static class TrollOwnerDiag
    {
        internal static string Describe(ZDO z)
        {
            if (z == null) return "ownership: no ZDO";
            ZNet net = ZNet.instance;
            ZoneSystem zs = ZoneSystem.instance;
            if (net == null || zs == null) return "ownership: owner " + z.GetOwner() + ", no world";
            Vector3 center = net.GetReferencePosition();
            Vector3 p = z.GetPosition();
            Vector2s zone = ZoneSystem.GetZone(p);
            Vector2s here = ZoneSystem.GetZone(center);
            // The zone's position is tested, not the troll's own position, so the answer holds for
            // the whole zone.
            bool active = ZNetScene.InActiveArea(ZoneSystem.GetZonePos(zone), center);
            // The simulation distances the synced data holds now.
            SimulationDistance sim = net.GetSyncedSimulationDistance();
            // Horizontal distance only; height is ignored. Troll at (30, 100, 40) and centre at
            // (0, 0, 0) gives 50 m.
            float apart = Vector2.Distance(new Vector2(p.x, p.z), new Vector2(center.x, center.z));
            return "ownership: owner " + z.GetOwner() + " (this client " + ZDOMan.GetSessionID()
                + (z.IsOwner() ? ", it owns it" : ", NOT the owner") + "), troll zone " + zone.x + "," + zone.y
                + " loaded " + zs.IsZoneLoaded(zone) + ", player zone " + here.x + "," + here.y
                + ", inside the game's active area " + active
                + ", simulation near " + sim.NearSimulationDistance + " total " + sim.TotalSimulationDistance
                + (sim.IsClassic ? " classic" : "")
                + ", " + apart.ToString("F0", CultureInfo.InvariantCulture) + " m from the player";
        }
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;
using SteveTheTroll.Configuration;
using SteveTheTroll.Features.Hubs.Infrastructure;
using SteveTheTroll.Features.Trolls.Backpack.Infrastructure;
using SteveTheTroll.Features.Trolls.Farming.Infrastructure;
using SteveTheTroll.Features.Trolls.Home.Infrastructure;
using SteveTheTroll.Features.Trolls.Taming.Domain;
using SteveTheTroll.Features.Trolls.Taming.Infrastructure;
using SteveTheTroll.Ui;
using KydlCore.Common;
using SteveTheTroll.Presentation.Notifications;
using UnityEngine;

namespace SteveTheTroll.Features.Trolls.Registry.Infrastructure
{
    // The troll's agents: the LOCAL player's own tamed trolls, kept in the player's custom data.
    // One record per troll, refreshed by a light tick with whatever is loaded right now; status
    // and distance are remembered while the troll is away. In multiplayer every player sees
    // only their own trolls.
    //
    // Identity: each troll carries its own persistent id in its ZDO, written by the client that
    // owns the troll. A troll whose id is not known yet gets no row until it has one.
    internal static class TrollRegistry
    {
        public const string DataKey = "stevethetroll_trolls";

        public const string IdKey = "stt_id";
        public const string FocusKey = "stt_focus";

        private static readonly List<TrollInfo> Known = new List<TrollInfo>();
        private static readonly Dictionary<string, string> PendingFocus = new Dictionary<string, string>();
        private static long _loadedFor;
        private static int _lastLiveCount = -1;
        private static float _next;

        private const float RefreshSeconds = 2f;

        // The expensive reads - attacks and resistances (item damage tables), biome and
        // backpack (chest scan) - refresh once per this period, not every tick.
        private const float SlowSeconds = 30f;

        // The backpack fill refreshes faster than the slow half, the biome only when the
        // troll really moved.
        private const float BackpackSeconds = 6f;
        private const float BiomeMoveMeters = 48f;
        private static readonly Dictionary<string, float> SlowAt = new Dictionary<string, float>();
        private static readonly Dictionary<string, float> PackAt = new Dictionary<string, float>();
        private static readonly Dictionary<string, Vector3> BiomeFrom = new Dictionary<string, Vector3>();

        private static readonly string[] DamageNames =
            { "Blunt", "Slash", "Pierce", "Chop", "Pickaxe", "Fire", "Frost", "Lightning", "Poison", "Spirit" };

        /// <summary>The agent list: the remembered + loaded-now view for the local player.</summary>
        internal static List<TrollInfo> Trolls()
        {
            // The forced refresh re-reads attacks, resistances, biome and backpack at once,
            // ignoring their periods.
            Refresh(true);
            return Known;
        }

        /// <summary>Cheap read of the list as it stands (no refresh).</summary>
        internal static List<TrollInfo> Peek()
        {
            Load();
            return Known;
        }

        internal static int LivingCount()
        {
            Load();
            var n = 0;
            // A DiedTicks value of zero or below marks a living troll, and any positive stamp
            // counts as dead.
            foreach (var t in Known) if (t.DiedTicks <= 0) n++;
            return n;
        }

        /// <summary>Light refresh - cheap; returns true when it refreshed.</summary>
        internal static bool Tick()
        {
            // Refreshes at most every RefreshSeconds and never while the mod is off or no player
            // exists. The timer advances only when a refresh runs.
            if (Time.time < _next || Player.m_localPlayer == null || !ModSettings.On) return false;
            _next = Time.time + RefreshSeconds;
            return Refresh(false);
        }

        /// <summary>Persistent troll id (stt_id in the troll's ZDO, written by the owner). Returns "" if not yet known here.</summary>
        internal static string IdOf(Character troll)
        {
            var zdo = TrollTaming.Zdo(troll);
            if (zdo == null) return "";
            var id = zdo.GetString(IdKey);
            var view = troll.GetComponent<ZNetView>();
            // Only the owning client mints the id, so two clients cannot give one troll different
            // ids. A non-owner gets "" until the owner's write reaches its copy of the ZDO.
            if (id.Length == 0 && view != null && view.IsOwner())
            {
                // The "N" format is 32 hex digits without dashes, and the first 12 are kept as the
                // id.
                id = Guid.NewGuid().ToString("N").Substring(0, 12);
                zdo.Set(IdKey, id);
                ModLog.Verbose($"TrollRegistry: {TrollTaming.Tag(troll)} got id {id}");
            }
            return id;
        }

        /// <summary>Set what the troll should do (called from the UI). Written into the troll's own ZDO when that ZDO is loaded AND we own it.</summary>
        internal static bool SetFocus(string id, string focus)
        {
            Load();
            var t = Known.Find(k => k.Id == id);
            if (t != null) t.Focus = focus;
            var troll = FindLoaded(id);
            var zn = troll != null ? troll.GetComponent<ZNetView>() : null;
            // The ZDO is written only when it is valid and owned here. Any other case queues the
            // focus, and the method returns false.
            var writesNow = zn != null && zn.IsValid() && zn.IsOwner();
            if (writesNow)
            {
                zn.GetZDO().Set(FocusKey, focus);
                PendingFocus.Remove(id);
            }
            else
            {
                PendingFocus[id] = focus;   // the next pass that sees this troll and owns it writes it
            }
            // Save persists the row's Focus even when the ZDO write is only queued.
            Save();
            ModLog.Info($"TrollRegistry: focus of {(t != null ? t.Shown() : id)} -> '{focus}' ({(writesNow ? "written to the troll" : "pending: troll " + (troll != null ? "owned by another client" : "not loaded"))})");
            return writesNow;
        }

        internal static string BiomeAt(Vector3 pos)
        {
            if (WorldGenerator.instance == null) return "";
            return WorldGenerator.instance.GetBiome(pos).ToString();
        }

        /// <summary>Record a confirmed in-game move: new position, destination distance and, via <paramref name="pos"/>, the biome.</summary>
        internal static void MovedTo(string id, Vector3 pos)
        {
            if (string.IsNullOrEmpty(id)) return;
            Load();
            var t = Known.Find(k => k.Id == id);
            if (t == null) return;
            t.X = pos.x; t.Y = pos.y; t.Z = pos.z;
            // With no local player the hub lookup runs for owner 0.
            SetDestination(t, pos, HubRegistry.For(Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L, pos, 0));
            t.Biome = BiomeAt(pos);
            t.LastSeenTicks = DateTime.UtcNow.Ticks;
            Save();
        }

        /// <summary>The troll's GameObject if it is loaded here right now (its ZDO is near us), else null.</summary>
        internal static Character FindLoaded(string id)
        {
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null || !TrollTaming.IsTroll(c) || !c.IsTamed()) continue;
                var zdo = TrollTaming.Zdo(c);
                if (zdo != null && zdo.GetString(IdKey) == id) return c;
            }
            return null;
        }

        // -- internals --------------------------------------------------------

        // Set by each refresh: a forced refresh re-reads the slow parts (attacks, resistances,
        // biome, backpack) at once instead of waiting for their periods.
        private static bool _forceRead;

        private static bool Refresh(bool force)
        {
            var me = Player.m_localPlayer;
            if (me == null) return false;
            Load();
            _forceRead = force;
            var owner = me.GetPlayerID();
            var live = 0;
            var changed = false;

            // Clear every Loaded flag first, so rows for trolls that are away keep their last
            // values but show as not loaded.
            foreach (var k in Known) k.Loaded = false;
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null || !TrollTaming.IsTroll(c) || !c.IsTamed()) continue;
                if (TrollTaming.Owner(c) != owner) continue;
                var id = IdOf(c);
                // A troll owned by another client that has no id yet is skipped for this pass and
                // gets its row once the owner's id arrives.
                if (id.Length == 0) continue;

                var t = Known.Find(k => k.Id == id);
                if (t == null)
                {
                    // a troll that existed before the list, or one not seen yet:
                    // either way it gets a row so its agent does not vanish from the window
                    t = new TrollInfo { Id = id };
                    Known.Add(t);
                    changed = true;
                    ModLog.Info($"TrollRegistry: new troll {id} in the list ({Known.Count} now)");
                }
                // an unnamed troll we own gets a name chosen here (NameFor), picked against the
                // names already taken, so it never shows the game's prefab name "Troll".
                if (c.GetComponent<ZNetView>() != null
                    && c.GetComponent<ZNetView>().IsOwner()
                    && c.GetComponent<Tameable>() != null
                    && c.GetComponent<Tameable>().GetText().Length == 0)
                {
                    var bn = NameFor(c);
                    c.GetComponent<Tameable>().SetText(bn);
                    ModLog.Info($"TrollRegistry: unnamed tamed troll [{id}] named '{bn}' (D-047: never 'Troll')");
                }
                Read(c, t);
                live++;
            }

            // a troll that has stayed dead past DeadKeepSeconds leaves the agent list, so its
            // name is free again (NameFor counts only remembered entries).
            if (RemoveDead() > 0) changed = true;

            // numbers are display order by first appearance
            for (var i = 0; i < Known.Count; i++) Known[i].Number = i + 1;

            // silent when nothing changed - only the edges and force get a line
            if (live != _lastLiveCount || force || changed)
            {
                _lastLiveCount = live;
                ModLog.Verbose($"TrollRegistry: {Known.Count} troll(s), {live} loaded{(PendingFocus.Count > 0 ? $", {PendingFocus.Count} focus change(s) pending" : "")}");
            }
            // Saved on every refresh, not only when something changed, because Read updates
            // health, position and the other values each pass.
            Save();
            return true;
        }

        private static void Read(Character c, TrollInfo t)
        {
            var zdo = TrollTaming.Zdo(c);
            var zn = c.GetComponent<ZNetView>();
            // A queued focus is written only by the client that owns the ZDO. Otherwise it stays
            // queued for a later pass.
            if (PendingFocus.TryGetValue(t.Id, out var pending) && zn != null && zn.IsOwner())
            {
                zdo.Set(FocusKey, pending);
                PendingFocus.Remove(t.Id);
                ModLog.Info($"TrollRegistry: pending focus '{pending}' written to {TrollTaming.Tag(c)}");
            }

            var tm = c.GetComponent<Tameable>();
            t.Loaded = true;
            t.Name = tm != null ? (tm.GetText() ?? "") : "";
            t.Status = StatusOf(c);
            // The ZDO value wins when it is present. Without one, the remembered focus is kept,
            // which covers a focus set while the troll was away.
            t.Focus = zdo != null ? zdo.GetString(FocusKey, t.Focus) : t.Focus;
            t.Farming = TrollFarming.Farming(c);

            // The slow half - recomputing it on every refresh re-read every equipped item's
            // damages; it runs at most every SlowSeconds (and at once when the agent page opens).
            var now = Time.time;
            // The first sight of a troll has no SlowAt entry and reads at once. After that it
            // reads when 30 s have passed or when the refresh was forced.
            if (_forceRead || !SlowAt.TryGetValue(t.Id, out var lastSlow) || now - lastSlow >= SlowSeconds)
            {
                SlowAt[t.Id] = now;
                t.Attacks = AttacksOf(c);
                t.Resists = ResistsOf(c);
            }
            t.Health = c.GetHealth();
            t.MaxHealth = c.GetMaxHealth();
            // Level 1 is a plain troll, so level 3 shows as 2 stars and a level below 1 is clamped
            // to 0.
            t.Stars = Math.Max(0, c.GetLevel() - 1);
            t.DamageFactor = ModSettings.TamedDamageFactor.Value;

            var pos = c.transform.position;
            t.X = pos.x; t.Y = pos.y; t.Z = pos.z;
            SetDestination(t, pos, HubRegistry.For(c));

            // Biome and backpack fill - the pack every BackpackSeconds, the biome when the
            // troll really moved.
            Vector3 lastBiome;
            // Squared distances avoid a square root. The biome re-reads after a move of more than
            // 48 m (2304 squared), or when it has never been read.
            if (_forceRead || t.Biome.Length == 0 || !BiomeFrom.TryGetValue(t.Id, out lastBiome) || (pos - lastBiome).sqrMagnitude > BiomeMoveMeters * BiomeMoveMeters)
            {
                t.Biome = BiomeAt(pos);
                BiomeFrom[t.Id] = pos;
            }
            // lastSlow is reused here for the backpack time and has no connection to the
            // attack/resist timer above.
            if (_forceRead || !PackAt.TryGetValue(t.Id, out lastSlow) || now - lastSlow >= BackpackSeconds)
            {
                PackAt[t.Id] = now;
                BackpackStore.Fill(zdo, out t.BackpackUsed, out t.BackpackSlots);
            }
            t.LastSeenTicks = DateTime.UtcNow.Ticks;
        }

        private static string StatusOf(Character c)
        {
            if (c.IsDead()) return "stevethetroll_status_dead";
            var ai = c.GetComponent<MonsterAI>();
            if (ai == null) return "stevethetroll_status_unknown";
            if (ai.GetTargetCreature() != null) return "stevethetroll_status_fighting";
            // the home trip shows as "coming" - the trip is a component, not a ZDO write
            if (c.GetComponent<TrollArrival>() != null) return "stevethetroll_status_coming";
            // a troll sent to farm: active at the job - the component is the sign, like
            // TrollArrival for the home trip
            if (c.GetComponent<TrollFarmer>() != null) return "stevethetroll_status_farming";
            var fd = ai.GetFollowTarget();
            return fd != null ? "stevethetroll_status_following" : "stevethetroll_status_staying";
        }

        /// <summary>The line's distance goes to the troll's hub when it has one (or the nearest
        /// hub of the local player when hubs are on). No hub: the player's bed (-1 when even
        /// that is gone).</summary>
        private static void SetDestination(TrollInfo t, Vector3 pos, HubInfo hub)
        {
            // A troll with no hub of its own falls back to the nearest hub of the local player,
            // and only when hubs are on.
            if (hub == null && ModSettings.HubsOn && Player.m_localPlayer != null)
                hub = HubRegistry.Nearest(Player.m_localPlayer.GetPlayerID(), pos, out _);
            if (hub != null)
            {
                t.Dest = hub.Name;
                // The hub distance uses HubGeometry.Flat, while the bed fallback is a straight
                // Vector3.Distance, so the two are not measured the same way.
                t.BedDistance = HubGeometry.Flat(hub.Pos - pos);
            }
            else
            {
                t.Dest = "";
                t.BedDistance = BedDistance(pos);
            }
        }

        /// <summary>Distance to the player's custom spawn point (the bed), -1 when there isn't one.</summary>
        internal static float BedDistance(Vector3 pos)
        {
            var profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            // -1 means no bed, and callers must treat a negative distance as unknown rather than
            // near.
            if (profile == null || !profile.HaveCustomSpawnPoint()) return -1f;
            return Vector3.Distance(pos, profile.GetCustomSpawnPoint());
        }

        /// <summary>Troll death: the agent's line shows it dead and a notice goes out. Called from
        /// the death postfix on the owner's client.</summary>
        internal static void MarkDead(string id)
        {
            Load();
            var t = Known.Find(k => k.Id == id);
            if (t == null) return;
            t.Status = "stevethetroll_status_dead";
            t.Health = 0f;
            t.Loaded = false;
            t.LastSeenTicks = DateTime.UtcNow.Ticks;
            // DiedTicks gets the same stamp as LastSeenTicks. The keep period for RemoveDead
            // counts from this moment.
            t.DiedTicks = t.LastSeenTicks;
            Save();
            var shown = t.Shown(k => Loc.T(k));
            Notify.Show(Loc.T("stevethetroll_troll_died", shown), Notify.Kind.Death);
            ModLog.Info($"TrollRegistry: {shown} [{id}] died - removed in {ModSettings.DeadKeepSeconds.Value} s");
        }

        /// <summary>Light reconcile: drop stored living trolls whose ZDO no longer exists
        /// anywhere - the one case RemoveDead cannot meet.</summary>
        internal static int ForgetMissingForTests()
        {
            Load();
            var zdos = new List<ZDO>();
            var state = 0;
            // The iterative call returns false while ZDOs are left to scan. The empty loop keeps
            // calling it until the whole world has been gathered in zdos.
            do { } while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("Troll", zdos, ref state));
            var alive = new HashSet<string>();
            foreach (var zdo in zdos)
            {
                var id = zdo.GetString(IdKey);
                if (id.Length > 0) alive.Add(id);
            }
            // Dead entries are left here for RemoveDead, so a dead troll's line still shows for
            // its keep period.
            var removed = Known.RemoveAll(t => t.DiedTicks <= 0 && !alive.Contains(t.Id));
            if (removed > 0) Save();
            return removed;
        }

        /// <returns>How many dead entries were removed now.</returns>
        private static int RemoveDead()
        {
            // Seconds become DateTime ticks of 100 ns each, so 60 s is 600,000,000 ticks.
            var keepTicks = (long)(ModSettings.DeadKeepSeconds.Value * TimeSpan.TicksPerSecond);
            var now = DateTime.UtcNow.Ticks;
            var removed = 0;
            // The loop runs backward so RemoveAt does not shift entries that have not been checked
            // yet.
            for (var i = Known.Count - 1; i >= 0; i--)
            {
                var t = Known[i];
                if (t.DiedTicks <= 0 || now - t.DiedTicks < keepTicks) continue;
                Known.RemoveAt(i);
                // A queued focus for a removed troll is dropped with it.
                PendingFocus.Remove(t.Id);
                removed++;
                ModLog.Info($"TrollRegistry: {t.Shown()} [{t.Id}] removed (dead for {ModSettings.DeadKeepSeconds.Value} s), name '{t.Name}' is free");
            }
            return removed;
        }

        /// <summary>A name for a troll that sits unnamed and loaded.</summary>
        /// <remarks>
        /// A troll carrying a troll log item prefers "Steve", any other "Spencer"; the next free
        /// name is picked against the names the remembered agents already carry.
        /// </remarks>
        internal static string NameFor(Character troll)
        {
            Load();   // an unnamed troll can be loaded before the world shows its agent line
            var taken = new List<string>();
            foreach (var t in Known)
                if (t.Name.Length > 0) taken.Add(t.Name);
            var hasClub = false;
            if (troll is Humanoid humanoid)
                foreach (var it in humanoid.GetInventory().GetAllItems())
                    if (it.m_dropPrefab != null && it.m_dropPrefab.name.StartsWith("troll_log")) hasClub = true;
            var preferred = hasClub ? "Steve" : "Spencer";
            // The names taken include only entries still remembered, so a name frees up once its
            // dead troll leaves the list.
            var name = TamingRules.NextName(preferred, taken);
            ModLog.Verbose($"TrollRegistry: name for {TrollTaming.Tag(troll)}: club {hasClub}, taken [{string.Join(", ", taken.ToArray())}] -> {name}");
            return name;
        }

        /// <summary>"Name~dmg,dmg~interval;Name~dmg,dmg~interval" - damages scaled like combat (troll level + taming factor). The ";" / "~" separators are replaced in the names first (a name with a ';' would otherwise break the split, and a '~' the pair), and numbers use the invariant culture - '.' as the decimal point under every client language.</summary>
        private static string AttacksOf(Character c)
        {
            if (!(c is Humanoid h)) return "";
            // Each star adds half the base damage, then the taming factor applies. For example,
            // level 3 with factor 1.5 gives (1 + 2 × 0.5) × 1.5 = 3, so a 20 blunt club shows
            // "Blunt=60".
            var scale = (1f + Math.Max(0, c.GetLevel() - 1) * 0.5f) * ModSettings.TamedDamageFactor.Value;
            var parts = new List<string>();
            foreach (var it in h.GetInventory().GetAllItems())
            {
                var d = it.m_shared.m_damages;
                var dmg = new[] { d.m_blunt, d.m_slash, d.m_pierce, d.m_chop, d.m_pickaxe, d.m_fire, d.m_frost, d.m_lightning, d.m_poison, d.m_spirit };
                var dmgs = new List<string>();
                for (var i = 0; i < dmg.Length; i++)
                    if (dmg[i] > 0) dmgs.Add(DamageNames[i] + "=" + (dmg[i] * scale).ToString("0", CultureInfo.InvariantCulture));
                if (dmgs.Count == 0) continue;   // not a weapon
                var name = (Localization.instance != null ? Localization.instance.Localize(it.m_shared.m_name) : it.m_shared.m_name);
                // The interval keeps at most one decimal, so 2.25 shows as "2.2" or "2.3" by
                // rounding, and 3 shows as "3".
                parts.Add(name.Replace("~", "-").Replace(";", ",") + "~" + string.Join(",", dmgs.ToArray()) + "~" + it.m_shared.m_aiAttackInterval.ToString("0.#", CultureInfo.InvariantCulture));
            }
            return string.Join(";", parts.ToArray());
        }

        private static string ResistsOf(Character c)
        {
            var m = c.GetDamageModifiers();
            var v = new[] { m.m_blunt, m.m_slash, m.m_pierce, m.m_chop, m.m_pickaxe, m.m_fire, m.m_frost, m.m_lightning, m.m_poison, m.m_spirit };
            var parts = new List<string>();
            // Resistances are written with the current culture's default ToString, unlike the
            // attack numbers.
            for (var i = 0; i < v.Length; i++) parts.Add(DamageNames[i] + "=" + v[i]);
            return string.Join(",", parts.ToArray());
        }

        private static void Load()
        {
            var me = Player.m_localPlayer;
            // Reloads only when the local player's id differs from the one last loaded. Within one
            // character the list lives in memory and is written back by Save, and switching
            // characters replaces it.
            if (me == null || _loadedFor == me.GetPlayerID()) return;
            _loadedFor = me.GetPlayerID();
            // Pending focus changes live only in memory and are not part of the saved data, so a
            // character switch drops them along with the old list.
            Known.Clear();
            PendingFocus.Clear();
            var bad = 0;
            if (me.m_customData.TryGetValue(DataKey, out var store))
            {
                // Entries are separated by '\n', as written by Save. The empty-line skip covers an
                // empty stored string, which would otherwise split into one blank line.
                foreach (var line in store.Split('\n'))
                {
                    if (line.Length == 0) continue;
                    var t = TrollInfo.Decode(line);
                    // an old save wrote the "dead" status without a time: stamp it now, so
                    // the cleanup can see it and the entry goes on schedule
                    if (t != null && t.Status == "stevethetroll_status_dead" && t.DiedTicks <= 0)
                    {
                        // Math.Max(1, ...) keeps the stamp above zero even for an entry with no
                        // LastSeenTicks. RemoveDead treats DiedTicks <= 0 as living, so a zero
                        // stamp would keep the dead entry forever.
                        t.DiedTicks = Math.Max(1, t.LastSeenTicks);
                        ModLog.Info($"TrollRegistry: {t.Shown()} [{t.Id}] was dead without a death time (old entry) - removed with the next refresh");
                    }
                    // a line that does not parse is dropped for good
                    if (t != null) { t.Loaded = false; Known.Add(t); }
                    else bad++;
                }
            }
            ModLog.Verbose($"TrollRegistry: loaded {Known.Count} troll(s) of {me.GetPlayerName()} from the profile{(bad > 0 ? $", {bad} bad line(s) dropped" : "")}");
            // a persisted bad line is a writer bug, not a user mistake
            ModLog.Check("TrollRegistry: bad profile lines", bad, 0, 0);
        }

        private static void Save()
        {
            var me = Player.m_localPlayer;
            if (me == null) return;
            var lines = new List<string>(Known.Count);
            foreach (var t in Known) lines.Add(t.Encode());
            // An empty list stores "", which Load reads back as no entries.
            me.m_customData[DataKey] = string.Join("\n", lines.ToArray());
        }

        [HarmonyPatch(typeof(Tameable), nameof(Tameable.Die))]
        internal static class Death
        {
            // the troll's death notice: owner-only - each player's own list, the client that
            // holds the troll's ZDO
            internal static void Postfix(Tameable __instance)
            {
                var c = __instance != null ? __instance.GetComponent<Character>() : null;
                if (c == null || !TrollTaming.IsTroll(c)) return;
                var me = Player.m_localPlayer;
                // Only the owner's client marks the death, so each player's list and notice cover
                // just their own trolls.
                if (me == null || TrollTaming.Owner(c) != me.GetPlayerID()) return;
                var zdo = TrollTaming.Zdo(c);
                var id = zdo != null ? zdo.GetString(IdKey) : "";
                // A troll that died before it got an id has no row, and nothing is marked for it.
                if (id.Length > 0) TrollRegistry.MarkDead(id);
            }

        }
    }
}

/*
 * Harmony patches around the game's spawn pass temporarily rewrite every enabled "Troll" spawn
 * entry while the local player is alive, wears the troll item and has a custom spawn point, then
 * restore each saved field afterwards. The patches share static state. SpawnList sets _active and
 * _bed, SpawnRing uses them to reject points outside a ring around the bed, and SpawnOne records
 * each boosted spawn point with its time in Pending. When a troll then gets its default items, a
 * recent pending point close to it marks it as a boosted spawn: its random item sets are narrowed
 * and its level is set. The chosen set is stored in the ZDO under SetKey so later calls reuse it.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using KydlCore.Common;
using SteveTheTroll.Configuration;
using Logger = Jotunn.Logger;
using SteveTheTroll.Features.Trolls.Combat.Domain;
using SteveTheTroll.Features.Trolls.Registry.Infrastructure;
using SteveTheTroll.Features.Trolls.Taming.Domain;
using SteveTheTroll.Features.Trolls.Taming.Infrastructure;
using UnityEngine;
            
namespace SteveTheTroll.Features.Trolls.World.Infrastructure;

/// <summary>While the local player wears the troll item and has a bed, the game's troll spawn
///  entries are boosted: every land biome and biome area, day and night, a shorter interval and
///  a higher chance, capped by the wearer's limit. Spawns are kept inside a ring around the bed;
///  the item set of a boosted troll is picked when it gets its items.</summary>
internal static class TrollSpawnBoost
{
    /// <summary>
    /// Item set name matched exactly against m_name of the troll's random sets; Remember also
    /// writes it into the ZDO.
    /// </summary>
    private const string LogSet = "Log";                            // troll_log*
    /// <summary>
    /// Pending entries older than this are dropped when a troll gets its items, so a spawn recorded
    /// more than 10 s earlier no longer pairs with a troll.
    /// </summary>
    private const float PendingSeconds = 10f;
    /// <summary>
    /// Largest 3D distance between a recorded spawn point and a troll's position for the two to be
    /// paired.
    /// </summary>
    private const float PendingMatchMetres = 3f;

    /// <summary>
    /// LogForBoosted reads this key first, and writes it once a set is chosen.
    /// </summary>
    internal const string SetKey = "stt_set";                       // ZDO: the set the spawn gave it

    /// <summary>
    /// _active is true only between the SpawnList prefix and finalizer, and only when some entry
    /// was boosted and the cap was not reached; it gates SpawnRing and SpawnOne. _loggedEntry lets
    /// the game's entry be logged once per run.
    /// </summary>
    private static bool _active, _loggedEntry;
    /// <summary>
    /// Time.time before which the verbose pass summary is skipped, giving at most one summary per
    /// 30 s.
    /// </summary>
    private static float _nextLog;
    /// <summary>
    /// Written by BoostingWearer whenever it gets past the bed check, even if the cap then comes
    /// out 0.
    /// </summary>
    private static Vector3 _bed;
    /// <summary>
    /// Counters used only in the throttled rejection log.
    /// </summary>
    private static int _ringRejects, _ringOk;

    /// <summary>
    /// Snapshot of the fields one spawn entry has before boosting, so Finalizer can put each one
    /// back.
    /// </summary>
    private sealed class Saved
    {
        internal Heightmap.BiomeArea Area;
        internal Heightmap.Biome Biome;
        internal SpawnSystem.SpawnData Data;
        internal bool Day, Night;
        internal float Interval, Chance;
        internal int Max;
    }
    /// <summary>
    /// One Saved per troll entry touched in the current pass; cleared at the start of the prefix
    /// and at the end of the finalizer.
    /// </summary>
    private static readonly List<Saved> Changed = new List<Saved>();

    /// <summary>
    /// Spawn point and Time.time of each boosted troll spawn, consumed by LogForBoosted.
    /// </summary>
    private static readonly List<KeyValuePair<Vector3, float>> Pending = new List<KeyValuePair<Vector3, float>>();
    /// <summary>
    /// Computed once when the type is initialised.
    /// </summary>
    private static readonly Heightmap.Biome AnyLand = LandBiomes();

    /// <summary>Every single-bit biome except None and Ocean.</summary>
    private static Heightmap.Biome LandBiomes()
    {
        // A value such as 4 passes the single-bit test (4 & 3 == 0) and is OR'd in. A combined
        // value such as 6 fails (6 & 5 == 4) and is skipped, so composite enum members add
        // nothing.
        var biomes = 0;
        foreach (Heightmap.Biome b in Enum.GetValues(typeof(Heightmap.Biome)))
            switch (b)
            {
                case Heightmap.Biome.None:
                case Heightmap.Biome.Ocean:
                    continue;
                default:
                    if ((int)b > 0 && ((int)b & ((int)b - 1)) == 0) biomes |= (int)b; // single-bit biomes
                    break;
            }
        return (Heightmap.Biome)biomes;
    }

    /// <summary>
    /// Returns the local player only when alive, wearing the item, owning a custom spawn point and
    /// getting a cap above 0. The cap depends on the horizontal distance from the zone to the bed,
    /// whether TrollLimit exceeds 1, and the living tamed count. why explains the outcome for
    /// logging.
    /// </summary>
    private static Player BoostingWearer(Vector3 zone, out int cap, out string why)
    {
        cap = 0; why = "";
        var wearer = Player.m_localPlayer;
        if (wearer == null || wearer.IsDead() || !TrollTaming.Wears(wearer)) { why = "no local slipper wearer"; return null; }
        var profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
        if (profile == null || !profile.HaveCustomSpawnPoint()) { why = "no bed"; return null; }
        var bed = profile.GetCustomSpawnPoint();
        _bed = bed;
        // Height is zeroed so only horizontal distance counts.
        var d = zone - bed; d.y = 0f;
        var set = TrollTaming.TrollLimit(wearer) > 1;
        var tamed = TrollRegistry.LivingCount();
        cap = TamingRules.SpawnCap(true, set, tamed, d.magnitude, ModSettings.SpawnBedRadius.Value);
        why = "bed " + d.magnitude.ToString("0") + " m (radius " + ModSettings.SpawnBedRadius.Value
            + "), set " + set + ", tamed " + tamed;
        return cap > 0 ? wearer : null;
    }

    /// <summary>Marks the troll with the log set when it carries a troll_log* item. Returns the
    ///  mark put on it now, "" when none.</summary>
    internal static string Remember(Character troll)
    {
        // Returns "" when the character is not a Humanoid or has no ZDO. A single item whose drop
        // prefab name starts with "troll_log" is enough. An existing key is never cleared here.
        var h = troll as Humanoid;
        var zdo = TrollTaming.Zdo(troll);
        if (h == null || zdo == null) return "";
        var fromLogs = false;
        foreach (var it in h.GetInventory().GetAllItems())
            if (it.m_dropPrefab != null && it.m_dropPrefab.name.StartsWith("troll_log")) fromLogs = true;
        if (fromLogs) zdo.Set(SetKey, LogSet);
        return fromLogs ? LogSet : "";
    }

    /// <summary>Boosts the enabled troll entries for this spawn pass and restores them afterwards.
    ///  When the trolls around the bed already reach the cap, the chance drops to zero instead.</summary>
    [HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.SpawnList))]
    internal static class SpawnList
    {
        /// <summary>
        /// Early returns leave _active false and Changed empty, so the finalizer restores nothing.
        /// Event spawn lists are never touched.
        /// </summary>
        internal static void Prefix(SpawnSystem __instance,
            List<SpawnSystem.SpawnData> spawners, bool eventSpawners)
        {
            Changed.Clear();
            _active = false;
            if (!ModSettings.On || eventSpawners || spawners == null || ModSettings.SpawnBoostSeconds.Value <= 0f) return;
            var hasTroll = false;
            foreach (var s in spawners)
                if (s != null && s.m_enabled && s.m_prefab != null && s.m_prefab.name == "Troll") { hasTroll = true; break; }
            if (!hasTroll) return;
            var wearer = BoostingWearer(__instance.transform.position, out var cap, out var why);
            if (wearer == null) return;

            var seconds = ModSettings.SpawnBoostSeconds.Value;
            var around = TrollCensus.Count;
            // A negative census count means unknown; returning here happens before any entry is
            // changed.
            if (around < 0) return; // census unknown this tick: leave the game's own rate on
            var full = !TamingRules.SpawnAllowed(around, cap);
            foreach (var spawn in spawners)
            {
                if (spawn == null || !spawn.m_enabled || spawn.m_prefab == null || spawn.m_prefab.name != "Troll") continue;
                if (!_loggedEntry)
                {
                    _loggedEntry = true;
                    ModLog.Info("TrollSpawnBoost: the game's troll entry: biome " + spawn.m_biome + " / area "
                        + spawn.m_biomeArea + ", interval " + spawn.m_spawnInterval + " s, chance " + spawn.m_spawnChance
                        + " %, max spawned " + spawn.m_maxSpawned + ", day " + spawn.m_spawnAtDay + " / night "
                        + spawn.m_spawnAtNight + ", global key '" + spawn.m_requiredGlobalKey + "', environments "
                        + (spawn.m_requiredEnvironments != null ? spawn.m_requiredEnvironments.Count : 0)
                        + ", spawn distance " + spawn.m_spawnDistance + " m, radius " + spawn.m_spawnRadiusMin + " .. "
                        + spawn.m_spawnRadiusMax + " m, in forest " + spawn.m_inForest + " / outside " + spawn.m_outsideForest);
                }
                // The snapshot is taken before any change, including when full, so the zeroed
                // chance is restored too.
                Changed.Add(new Saved { Data = spawn, Interval = spawn.m_spawnInterval, Chance = spawn.m_spawnChance,
                    Day = spawn.m_spawnAtDay, Night = spawn.m_spawnAtNight, Max = spawn.m_maxSpawned,
                    Biome = spawn.m_biome, Area = spawn.m_biomeArea });
                if (full) { spawn.m_spawnChance = 0f; continue; } // wearer's cap reached
                spawn.m_maxSpawned = cap;
                spawn.m_spawnInterval = TamingRules.BoostedInterval(spawn.m_spawnInterval, seconds);
                spawn.m_spawnChance = TamingRules.BoostedChance(spawn.m_spawnChance, seconds);
                spawn.m_spawnAtDay = true; spawn.m_spawnAtNight = true;
                spawn.m_biome = AnyLand; // every land biome
                spawn.m_biomeArea = Heightmap.BiomeArea.Everything; // edges too
            }
            // When full, _active stays false, so the ring check and pending records stay off even
            // though entries were saved.
            _active = Changed.Count > 0 && !full;
            if (Time.time >= _nextLog)
            {
                _nextLog = Time.time + 30f;
                // Changed[0] exists here, because the loop adds each entry that passed the same
                // test that set hasTroll.
                ModLog.Verbose("TrollSpawnBoost: zone at " + __instance.transform.position.ToString("F0")
                    + ", wearer " + wearer.GetPlayerName() + " (" + why + ", cap " + cap + ", trolls around the bed "
                    + around + (full ? " - FULL, no troll spawns" : "") + "): " + Changed.Count
                    + " troll entr(y/ies) boosted (first: interval " + Changed[0].Interval + " -> " + Changed[0].Data.m_spawnInterval
                    + " s, chance " + Changed[0].Chance + " -> " + Changed[0].Data.m_spawnChance + " %, max spawned "
                    + Changed[0].Max + " -> " + Changed[0].Data.m_maxSpawned + ", day and night)");
            }
        }

        /// <summary>
        /// A Harmony finalizer runs even when SpawnList throws, so the entries are restored after a
        /// failed pass as well.
        /// </summary>
        internal static void Finalizer()
        {
            foreach (var s in Changed)
            {
                s.Data.m_spawnInterval = s.Interval; s.Data.m_spawnChance = s.Chance;
                s.Data.m_spawnAtDay = s.Day; s.Data.m_spawnAtNight = s.Night; s.Data.m_maxSpawned = s.Max;
                s.Data.m_biome = s.Biome; s.Data.m_biomeArea = s.Area;
            }
            Changed.Clear();
            _active = false;
        }
    }

    /// <summary>Rejects boosted troll spawn points outside the ring around the wearer's bed.</summary>
    [HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.FindBaseSpawnPoint))]
    internal static class SpawnRing
    {
        /// <summary>
        /// Runs only when the game found a point during an active boosted pass; setting __result to
        /// false makes the game treat the point as not found.
        /// </summary>
        internal static void Postfix(SpawnSystem.SpawnData spawn, ref Vector3 spawnPoint, ref bool __result)
        {
            if (!__result || !_active || spawn == null || spawn.m_prefab == null || spawn.m_prefab.name != "Troll") return;
            // Horizontal distance from the bed, the same measure BoostingWearer uses.
            var d = spawnPoint - _bed; d.y = 0f;
            if (TamingRules.InSpawnRing(d.magnitude, ModSettings.SpawnBedMinRadius.Value, ModSettings.SpawnBedRadius.Value)) { _ringOk++; return; }
            __result = false;
            // Logs the 1st, 51st, 101st rejection and so on.
            if (++_ringRejects % 50 == 1)
                ModLog.Verbose("TrollSpawnBoost: spawn point " + spawnPoint.ToString("F0") + " is " + d.magnitude.ToString("0")
                               + " m from the bed - outside " + ModSettings.SpawnBedMinRadius.Value.ToString("0") + " .. "
                               + ModSettings.SpawnBedRadius.Value.ToString("0") + " m (" + _ringRejects + " rejected, " + _ringOk + " good so far)");
        }
    }

    /// <summary>Remembers where the boosted spawns happen — when a troll appears near one, the
    ///  item set for it is decided then.</summary>
    [HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.SpawnOne))]
    internal static class SpawnOne
    {
        internal static void Prefix(SpawnSystem.SpawnData critter, Vector3 spawnPoint)
        {
            // Each boosted troll spawn is counted in the census and queued for pairing with the
            // troll that appears there.
            if (!_active || critter == null || critter.m_prefab == null || critter.m_prefab.name != "Troll") return;
            Pending.Add(new KeyValuePair<Vector3, float>(spawnPoint, Time.time));
            TrollCensus.Spawned();
            ModLog.Info("TrollSpawnBoost: boosted troll spawn at " + spawnPoint.ToString("F0") + " in "
                + (WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(spawnPoint).ToString() : "?")
                + " (item set picked when it gets its items)");
        }
    }

    /// <summary>Before a troll gets its default items, narrows its random item sets to the one it
    ///  should wear: the set kept in its ZDO, the log set for trolls named "Steve...", or a set
    ///  picked for a boosted spawn close by, which also gets boosted stars.</summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.GiveDefaultItems))]
    internal static class LogForBoosted
    {
        /// <summary>
        /// Set choice in order: the set saved in the ZDO, then the log set for a tamed name
        /// starting "Steve", then a set picked for a pending boosted spawn nearby.
        /// </summary>
        internal static void Prefix(Humanoid __instance)
        {
            if (!TrollTaming.IsTroll(__instance)) return;
            var zdo = TrollTaming.Zdo(__instance);
            var want = zdo != null ? zdo.GetString(SetKey, "") : "";
            if (want.Length == 0 && zdo != null && zdo.GetString(ZDOVars.s_tamedName, "").StartsWith("Steve")) want = LogSet;
            var spawnBoost = false;
            if (want.Length == 0 && Pending.Count > 0)
            {
                // Stale entries are pruned only when a match is actually needed.
                Pending.RemoveAll(p => Time.time - p.Value > PendingSeconds);
                var i = Pending.FindIndex(p => Vector3.Distance(p.Key, __instance.transform.position) <= PendingMatchMetres);
                if (i >= 0)
                {
                    // Removing the match lets one spawn point pair with only one troll.
                    Pending.RemoveAt(i);
                    var wearer = Player.m_localPlayer != null && TrollTaming.TrollLimit(Player.m_localPlayer) > 1;
                    want = BreakRules.BoostedSet(wearer, UnityEngine.Random.value);
                    spawnBoost = true;
                    ModLog.Verbose("TrollSpawnBoost: boosted spawn, set power " + wearer + " -> item set " + want);
                }
            }
            if (want.Length == 0) return;
            var sets = __instance.m_randomSets;
            // Keeps every set with the wanted name, so duplicates stay as random choices among
            // them.
            var found = sets != null ? Array.FindAll(sets, s => s != null && s.m_name == want) : new Humanoid.ItemSet[0];
            if (found.Length == 0)
            {
                // With no matching set, m_randomSets and the ZDO are left unchanged.
                ModLog.Warn("TrollSpawnBoost: " + TrollTaming.Tag(__instance) + " has no '" + want + "' item set (" + (sets != null ? sets.Length : 0) + " set(s)) - spawns as usual");
                return;
            }
            __instance.m_randomSets = found;
            // Writes only when the stored value differs. For a boosted spawn it writes always, and
            // otherwise only when this client owns the ZNetView.
            if (zdo != null && zdo.GetString(SetKey, "") != want && (spawnBoost || __instance.GetComponent<ZNetView>().IsOwner())) zdo.Set(SetKey, want);
            if (spawnBoost)
            {
                var stars = TamingRules.BoostedStars(UnityEngine.Random.value);
                var level = __instance.GetLevel();
                // Level is stars plus one, so 2 stars give level 3.
                __instance.SetLevel(stars + 1);
                ModLog.Info("TrollSpawnBoost: " + TrollTaming.Tag(__instance) + " boosted spawn level " + level + " -> " + (stars + 1) + " (" + stars + " star(s))");
            }
            ModLog.Info("TrollSpawnBoost: " + TrollTaming.Tag(__instance) + " at "
                        + __instance.transform.position.ToString("F0") + " gets the " + want + " set"
                        + (spawnBoost ? " (boosted spawn)" : " (kept from its ZDO)"));
        }
    }
}

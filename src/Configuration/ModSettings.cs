/*
 * Declares the mod's settings in two groups: on/off switches and a key, bound to the BepInEx
 * config file by Bind, and a long list of Tunable values built once when the class is first used.
 * Bind gives each switch a default taken from older keys still left in the file, binds every
 * entry, runs the KydlCore config helpers, hooks a log line to the master switch and reports
 * whether all eleven entries exist. The read-only properties read the live entry values on every
 * call, so a change in the config window counts on the next read. Each unbound entry reads as on,
 * so these properties answer "on" before Bind has run.
 */
using BepInEx.Configuration;
using KydlCore.Common;
using UnityEngine;

namespace SteveTheTroll.Configuration
{
    /// <summary>The mod's settings: switches are bound to the config file; Tunables are Configuration Manager only.</summary>
    internal static class ModSettings
    {
        /// <summary>
        /// The eleven entries stay null until Bind runs; each property below treats a null entry as
        /// on rather than throwing.
        /// </summary>
        public static ConfigEntry<bool> EnableMod;
        public static ConfigEntry<bool> SlippersEnable;
        public static ConfigEntry<bool> CostumeEnable;
        public static ConfigEntry<bool> TrollsEnable;
        public static ConfigEntry<bool> HubEnable;
        public static ConfigEntry<bool> RidingEnable;
        public static ConfigEntry<bool> HubAutoAssign;
        /// <summary>
        /// Bound without a legacy lookup, so only a file that lacks the "Trolls/AttackKey" entry
        /// starts at Mouse3.
        /// </summary>
        public static ConfigEntry<KeyCode> AttackKey;
        public static ConfigEntry<bool> BreakWalls;
        public static ConfigEntry<bool> MineGammeltroll;
        /// <summary>
        /// Its value is copied into ModLog.DebugOn once, inside Bind; no handler in this class
        /// copies it again when it changes later.
        /// </summary>
        public static ConfigEntry<bool> DebugLog;

        /// <summary>The whole mod: off → no menus, no effects (per-part switches below follow it).</summary>
        public static bool On { get { return EnableMod == null || EnableMod.Value; } }
        /// <summary>
        /// Passes the master switch and the part's own entry to Functions.IsOn; the own entry
        /// counts as on when it is not bound yet.
        /// </summary>
        public static bool SlippersOn { get { return Functions.IsOn(On, SlippersEnable == null || SlippersEnable.Value); } }
        /// <summary>
        /// Same pattern as SlippersOn: the master switch is passed together with the costume entry.
        /// </summary>
        public static bool CostumeOn { get { return Functions.IsOn(On, CostumeEnable == null || CostumeEnable.Value); } }
        /// <summary>Real trolls (taming, backpack, pins, extra spawns).</summary>
        public static bool TrollsOn { get { return Functions.IsOn(On, TrollsEnable == null || TrollsEnable.Value); } }
        /// <summary>Riding a tamed troll; follows the troll switch.</summary>
        public static bool RidingOn { get { return Functions.IsOn(TrollsOn, RidingEnable == null || RidingEnable.Value); } }
        /// <summary>
        /// Three switches are involved: HubsOn passes TrollsOn, which passes On, so EnableMod, then
        /// TrollsEnable, then HubEnable are all fed in.
        /// </summary>
        public static bool HubsOn { get { return Functions.IsOn(TrollsOn, HubEnable == null || HubEnable.Value); } }
        /// <summary>
        /// Reads only its own entry: neither the master switch nor the troll switch is passed in
        /// here, unlike the properties above.
        /// </summary>
        public static bool WallsOn { get { return BreakWalls == null || BreakWalls.Value; } }
        /// <summary>
        /// Like WallsOn, this depends on MineGammeltroll alone, and it reads as true while the
        /// entry is null.
        /// </summary>
        public static bool GammeltrollOn { get { return MineGammeltroll == null || MineGammeltroll.Value; } }
        /// <summary>
        /// Also read without On or TrollsOn; a null entry means hubs are assigned automatically.
        /// </summary>
        public static bool HubAuto { get { return HubAutoAssign == null || HubAutoAssign.Value; } }

        /// <summary>One of the older switches (still saved in the cfg as an orphaned entry) was switched off? Missing → on.</summary>
        private static bool Old(ConfigFile c, params string[] sectionAndKey)
        {
            // Finds the ConfigFile property by name with both public and non-public instance
            // flags, so it is found whatever its access level; if no such property exists, prop is
            // null and the method falls through to true.
            var prop = typeof(ConfigFile).GetProperty("OrphanedEntries",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
            // Casting to the non-generic IDictionary avoids naming the dictionary's generic type;
            // if the value is not a dictionary, orphans is null and the loop below never runs.
            var orphans = prop != null ? prop.GetValue(c, null) as System.Collections.IDictionary : null;
            // The arguments are read as (section, key) pairs; i + 1 < Length drops a lone trailing
            // string, and the first pair that yields a parsable value wins. Example: ("General",
            // "Enable mod", "General", "EnableAll") checks "General/Enable mod" first and only
            // then "General/EnableAll".
            for (int i = 0; orphans != null && i + 1 < sectionAndKey.Length; i += 2)
            {
                // A fresh ConfigDefinition is built for each pair and used directly as the lookup
                // key in the orphan dictionary.
                var def = new ConfigDefinition(sectionAndKey[i], sectionAndKey[i + 1]);
                // A null or non-string value becomes "" and fails TryParse, so the next pair is
                // tried; Trim lets " False " parse, and bool.TryParse ignores case, so a saved
                // "false" makes the method return false.
                if (orphans.Contains(def) && bool.TryParse(((orphans[def] as string) ?? "").Trim(), out var v)) return v;
            }
            // Reached when there is no orphan dictionary, no pair matches, or no matching value
            // parses, so a missing legacy switch means on.
            return true;
        }

        /// <summary>
        /// Must run before any property depends on the saved values. It fills all eleven entries
        /// and returns true only if every one of them is non-null afterwards.
        /// </summary>
        public static bool Bind(ConfigFile c)
        {
            // Taken before the first Bind call and kept in fixList until ApplyCommaFix after the
            // last Bind, so the helper gets the file as it was before this method bound anything.
            var fixList = KydlCore.Common.ConfigTools.Capture(c);
            // Old's result is only the default value: if the file already holds "General/Enable
            // Mod", that saved value is used, so a legacy "false" counts only while the new key is
            // still absent.
            EnableMod = c.Bind("General", "Enable Mod", Old(c, "General", "Enable mod", "General", "EnableAll"),
                ConfigOrder.First("Switches the whole mod on / off while playing. Off: no effects and no menus from this mod; things already built stay in the world."));
            // Each part switch checks two legacy spots, first its old "General" key and then an
            // "Enable" key in its own old section, and the first parsable value becomes the
            // default.
            SlippersEnable = c.Bind("General", "Enable Slippers", Old(c, "General", "Enable slippers", "Slippers", "Enable"),
                "The Fluffy Slippers with the little plush trolls on your feet. Off: their menu tab goes away at once; the item itself is added when the game starts, so switching this on needs a game restart.");
            CostumeEnable = c.Bind("General", "Enable Costume", Old(c, "General", "Enable costume", "Costume", "Enable"),
                "The troll costume (head, suit, trousers), the Troll Club and the set effects. Off: their menu tab goes away at once; the items are added when the game starts, so switching this on needs a game restart.");
            // Same two-step legacy lookup ("General/Enable trolls", then "Trolls/Enable"); the
            // resulting entry also feeds RidingOn and HubsOn through TrollsOn.
            TrollsEnable = c.Bind("General", "Enable Trolls", Old(c, "General", "Enable trolls", "Trolls", "Enable"),
                "Taming and farming of real trolls with the slippers, their backpack and depots, map pins and extra trolls near your bed. Off: the troll menu tabs and the background troll work (pick-up, depots, orders, map pins) stop at once; everything else follows after a game restart, and switching this on also needs a restart.");
            // The legacy key spelling here differs from the new one ("Enable trollHub" against
            // "Enable Troll Hub"), so the lookup goes by the old name exactly as written.
            HubEnable = c.Bind("General", "Enable Troll Hub", Old(c, "General", "Enable trollHub", "TrollHub", "Enable"),
                "The Troll Hub building: where your trolls go when you log out and unload, with a sign you can name. Off: trolls use the bed and the Troll Hub tab goes away at once; the building is added when the game starts, so switching this on needs a game restart.");
            // Riding also reads "Riding/Enable" as a fallback; RidingOn then passes TrollsOn, so
            // the trolls switch and this one are both fed in.
            RidingEnable = c.Bind("General", "Enable Riding", Old(c, "General", "Enable riding", "Riding", "Enable"),
                "The Troll Halter and Seat: craft it (workbench level 3), keep it in your inventory and use the alternative interact key on a tamed troll to ride it. Off: riding stops at once; the item is added when the game starts, so switching this on needs a game restart.");
            AttackKey = c.Bind("Trolls", "AttackKey", KeyCode.Mouse3,
                "Look at a creature, tree, log or rock and press this: your nearest tamed troll attacks / breaks it (Mouse3 = the mouse's back button, Mouse 4). Looking at nothing: it goes farming. None = off.");
            // This entry and the three after it use literal defaults with no Old lookup; their key
            // names contain spaces and are used as the full key.
            BreakWalls = c.Bind("Trolls", "Two star trolls break fortress walls", true,
                "On: your tamed trolls with two stars break Ashlands fortress walls (on your order, or when a wall is in the way to an enemy). Off: no troll damages them.");
            MineGammeltroll = c.Bind("Trolls", "Trolls mine Petrified Gammeltroll", true,
                "On: your tamed trolls break and mine the Petrified Gammeltroll like other rocks. Off: they leave it alone.");
            HubAutoAssign = c.Bind("TrollHub", "AutoAssign", true,
                "On: a troll you did not send to a hub yourself uses the hub nearest to it. Off: only trolls you assigned in the Troll Hub tab use a hub, the others use the bed.");
            // This entry lives in its own "DebugLog" section with key "Enable"; it defaults to
            // false, unlike every other entry in this method.
            DebugLog = c.Bind("DebugLog", "Enable", false,
                "Writes detailed lines about everything the mod does to the BepInEx log (for bug reports). Leave off while playing normally.");
            // Both helper calls come after every Bind, so they see the complete set of bound
            // entries; ApplyCommaFix gets the list captured before binding.
            KydlCore.Common.ConfigTools.ApplyCommaFix(c, fixList); KydlCore.Common.ConfigTools.DropRemoved(c);
            // Reacts right away when a value is changed in the config window.
            EnableMod.SettingChanged += (_, __) =>
                KydlCore.Common.ModLog.Info("Config: Enable Mod = " + EnableMod.Value + (EnableMod.Value ? ", the mod is on" : ", the mod is inert (no effects or menus)"));
            // Set before the Verbose call on the next line, so that call already sees the bound
            // DebugLog value.
            KydlCore.Common.ModLog.DebugOn = DebugLog.Value;
            // SlippersOn, CostumeOn and TrollsOn are read after every entry is bound, so this line
            // logs the combined results rather than the raw entries alone.
            KydlCore.Common.ModLog.Verbose("Config: bound (Enable Mod " + EnableMod.Value + ", slippers " + SlippersOn + ", costume " + CostumeOn + ", trolls " + TrollsOn + ", attack key " + AttackKey.Value + ", debug log " + DebugLog.Value + ")");
            // Checks all eleven entries, which matches the number of fields declared at the top,
            // and a single null makes Bind report false.
            return EnableMod != null && SlippersEnable != null && CostumeEnable != null && TrollsEnable != null && HubEnable != null && HubAutoAssign != null && RidingEnable != null && AttackKey != null && BreakWalls != null && MineGammeltroll != null && DebugLog != null;
        }

        // ---------------------------------------------- Tunables (baked in the source; Configuration Manager only)
        // ---------------------------- fluffy slippers - taming / farming
        public static readonly Tunable<float> TameSeconds = new Tunable<float>("TrollTaming", "TameSeconds", 60f, 5f, 600f,
            "Seconds a wild troll needs a slipper wearer near it to become tamed (user: 60 s).");
        /// <summary>
        /// The description's "user" figure differs from the first number here; the first number is
        /// the value in use.
        /// </summary>
        public static readonly Tunable<float> TameRange = new Tunable<float>("TrollTaming", "TameRange", 250f, 10f, 300f,
            "Metres from the wearer within which a wild troll is being tamed (user: 150 m; F7 value 250 m baked 2026-10-28).");
        /// <summary>
        /// With the defaults, a wearer whose tamed troll is within 300 m gets no second troll, even
        /// though taming reaches 250 m.
        /// </summary>
        public static readonly Tunable<float> OwnTrollRange = new Tunable<float>("TrollTaming", "OwnTrollRange", 300f, 50f, 1000f,
            "Metres: a wearer whose own tamed troll is this close tames no second one; that troll walks to the wearer instead (user: 300 m).");
        /// <summary>
        /// Worked example: with the default 3, a troll whose max health was 1000 ends at 3000; the
        /// bounds keep the factor between 1 and 10.
        /// </summary>
        public static readonly Tunable<float> TamedHealthFactor = new Tunable<float>("TrollTamed", "HealthFactor", 3f, 1f, 10f,
            "Tamed troll max health x this (user: 3).");
        public static readonly Tunable<float> TamedDamageFactor = new Tunable<float>("TrollTamed", "DamageFactor", 3f, 1f, 10f,
            "Tamed troll attack damage x this (user: 3).");
        /// <summary>
        /// The same 50 m default as FarmRange; GuardOwnerRange further down is a separate, shorter
        /// range for creatures that only go for the player.
        /// </summary>
        public static readonly Tunable<float> DefendRange = new Tunable<float>("TrollTamed", "DefendRange", 50f, 5f, 100f,
            "Metres: own tamed trolls this close defend the player when the player is hit (user: 50 m, TEST-021).");
        /// <summary>
        /// The farm searches use four ranges; with the defaults the search widens 20 m (quick) → 50
        /// m (around the send point) → 150 m (max) → 500 m (long).
        /// </summary>
        public static readonly Tunable<float> FarmRange = new Tunable<float>("TrollTamed", "FarmRange", 50f, 5f, 100f,
            "Metres around where a troll was sent (then around the owner's bed) in which it looks for its focus item (user: 50 m, TEST-021).");
        /// <summary>
        /// Searched first and closest; its allowed range (5 to 60 m) can lie under or over
        /// FarmRange's default of 50 m.
        /// </summary>
        public static readonly Tunable<float> FarmQuickRange = new Tunable<float>("TrollTamed", "FarmQuickRange", 20f, 5f, 60f,
            "Metres: first, fast search around the troll (focus item, then the other allowed items) (user: 20 m).");
        /// <summary>
        /// Nothing found within this radius leads to the long-range search below before the walk to
        /// the bed.
        /// </summary>
        public static readonly Tunable<float> FarmMaxRange = new Tunable<float>("TrollTamed", "FarmMaxRange", 150f, 50f, 200f,
            "Metres: last search around the troll; nothing here -> it walks to the owner's bed (user: 150 m).");
        /// <summary>
        /// Its lower bound of 150 equals FarmMaxRange's default, so with the defaults the long
        /// search never reaches less than the max search.
        /// </summary>
        public static readonly Tunable<float> FarmLongRange = new Tunable<float>("TrollTamed", "FarmLongRange", 500f, 150f, 1000f,
            "Metres: long-range search around the troll, used only when nothing was found within FarmMaxRange. The troll walks towards the nearest source it knows of and then works as usual (user 2026-10-31: 500 m). Only objects this game session knows about are found (all of them in single player / on the host, the loaded area for a client on a dedicated server).");
        /// <summary>
        /// Measured flat (horizontal), per the description, so the height difference between troll
        /// and source does not count.
        /// </summary>
        public static readonly Tunable<float> FarmReach = new Tunable<float>("TrollTamed", "FarmReach", 2f, 1f, 6f,
            "Metres (flat) from a tree trunk / log / rock at which a farming troll stops walking and swings (user: 2 m, TEST-021).");
        /// <summary>
        /// A bool Tunable takes no bounds, only section, key, default and description.
        /// </summary>
        public static readonly Tunable<bool> FarmSkipYoung = new Tunable<bool>("TrollTamed", "SkipYoungGrowth", true,
            "D-153: farming trolls leave saplings and bushes (Bush01, Beech_small, FirTree_small, shrub ...) alone - only full trees, logs, rocks and other tall sources are farmed.");
        public static readonly Tunable<bool> DepotRemoveEmpty = new Tunable<bool>("TrollBackpack", "RemoveEmptyDepots", true,
            "D-155: a depot structure built by trolls (frame + its 4 chests) disappears as soon as all its chests are empty. Chests built by players are never touched.");
        /// <summary>
        /// Worked example: with 120 s, a troll tamed with no order given starts farming on its own
        /// two minutes later.
        /// </summary>
        public static readonly Tunable<float> AutoFarmSeconds = new Tunable<float>("TrollTamed", "AutoFarmSeconds", 120f, 10f, 600f,
            "Seconds a newly tamed troll waits at the player for an order; no order -> it farms the default priority on its own (user: 2 minutes).");
        /// <summary>
        /// The 0 lower bound doubles as the off setting the description names.
        /// </summary>
        public static readonly Tunable<float> HoldNearPlayerRange = new Tunable<float>("TrollTamed", "HoldNearPlayerRange", 4f, 0f, 15f,
            "Metres: a tamed troll that is not following stands still while a player is this close (D-063, to open the backpack; 0 = off).");
        public static readonly Tunable<bool> TrollMapPins = new Tunable<bool>("TrollTamed", "MapPins", true,
            "Shows each own tamed troll on the map (costume head icon) at its live / last known place (D-081).");
        /// <summary>
        /// An int bound of 1 to 50; with the default, a player's 16th living tamed troll is over
        /// the cap.
        /// </summary>
        public static readonly Tunable<int> GlobalTameCap = new Tunable<int>("TrollTaming", "GlobalTameCap", 15, 1, 50,
            "D-123: most living tamed trolls one player may have in total, near or far (user: 15).");
        /// <summary>
        /// Paired with WadeFactor: with the defaults, water from 1.5 m deep gives three times
        /// vanilla walking speed.
        /// </summary>
        public static readonly Tunable<float> WadeDepth = new Tunable<float>("TrollTamed", "WadeDepth", 1.5f, 0.3f, 5f,
            "D-129: water depth (m) from which tamed trolls walk WadeFactor x faster (user: 3x speed from 1.5 m into the water).");
        public static readonly Tunable<float> WadeFactor = new Tunable<float>("TrollTamed", "WadeFactor", 3f, 1f, 5f,
            "D-129: tamed trolls walk / run this many times their vanilla speed in water from WadeDepth (user: 3x).");
        /// <summary>
        /// 0 turns it off and the game's own 3 m follow distance applies; with the default, a troll
        /// in water stays 15 m away.
        /// </summary>
        public static readonly Tunable<float> WaterKeepDistance = new Tunable<float>("TrollTamed", "WaterKeepDistance", 15f, 0f, 40f,
            "D-131: metres a following tamed troll keeps from you while it is in water (room to steer the boat; user: 15 m; 0 = off, the game's 3 m follow).");
        /// <summary>
        /// A factor on vanilla run speed; the lower bound 0.5 would allow swimming slower than
        /// vanilla.
        /// </summary>
        public static readonly Tunable<float> SwimRunFactor = new Tunable<float>("TrollTamed", "SwimRunFactor", 3f, 0.5f, 5f,
            "D-122: tamed trolls swim up to this many times their vanilla run speed; following the player they match the player's speed (user: up to 300 %).");
        /// <summary>
        /// Added on top of the player's speed. Worked example: a player swimming at 4 m/s is
        /// followed at 5.5 m/s with the default 1.5.
        /// </summary>
        public static readonly Tunable<float> SwimFollowAdvantage = new Tunable<float>("TrollTamed", "SwimFollowAdvantage", 1.5f, 0f, 10f,
            "D-130: m/s a swimming tamed troll stays faster than the player it follows (so it catches up instead of only matching).");
        /// <summary>
        /// A fraction from 0.05 (about vanilla) to 1 (at once); the default 0.5 is ten times the
        /// vanilla figure.
        /// </summary>
        public static readonly Tunable<float> SwimAcceleration = new Tunable<float>("TrollTamed", "SwimAcceleration", 0.5f, 0.05f, 1f,
            "D-130: how quickly a swimming tamed troll reaches its swim speed (vanilla about 0.05; 1 = at once).");
        public static readonly Tunable<float> SwimTurnFactor = new Tunable<float>("TrollTamed", "SwimTurnFactor", 2f, 1f, 5f,
            "D-130: swimming tamed trolls turn this many times faster than vanilla.");
        /// <summary>
        /// Bounded 1 to 2, so tamed trolls are never slower than vanilla; the default 1.25 means 25
        /// % faster.
        /// </summary>
        public static readonly Tunable<float> TamedSpeedFactor = new Tunable<float>("TrollTamed", "SpeedFactor", 1.25f, 1f, 2f,
            "D-111: tamed trolls move and animate (walk, run, swings) this many times faster (user: +25 %).");
        /// <summary>
        /// 0 turns rage off; with the default, only trolls within 10 m of the hit player go into
        /// rage.
        /// </summary>
        public static readonly Tunable<float> RageRange = new Tunable<float>("TrollTamed", "RageRange", 10f, 0f, 30f,
            "Metres: own trolls this close to the player go into rage when the player is hit - swinging non-stop at everything hostile around (D-082; 0 = off).");
        /// <summary>
        /// Worked example: hits on the player at 0 s and 2 s keep the rage going; with the default
        /// 3 s it ends at 5 s if no further hit lands.
        /// </summary>
        public static readonly Tunable<float> RageCalmSeconds = new Tunable<float>("TrollTamed", "RageCalmSeconds", 3f, 1f, 15f,
            "Seconds without a hit on the player before an enraged troll calms down (D-082).");
        /// <summary>
        /// Paired with CounterChaseSeconds: first the quiet time (15 s by default), then a chase
        /// capped at 30 s for a creature that hits again.
        /// </summary>
        public static readonly Tunable<float> CounterIgnoreSeconds = new Tunable<float>("TrollTamed", "CounterIgnoreSeconds", 15f, 0f, 120f,
            "Seconds a troll ignores hits on itself and keeps farming after it answered a hit (D-084: 3 slams / going for the enemy).");
        public static readonly Tunable<float> CounterChaseSeconds = new Tunable<float>("TrollTamed", "CounterChaseSeconds", 30f, 5f, 120f,
            "Longest a troll goes after a creature that hit it again after the quiet time (D-084), in seconds.");
        /// <summary>
        /// 0 turns the extra loaded area off, so only the game's own areas stay loaded.
        /// </summary>
        public static readonly Tunable<float> TrollZoneRadius = new Tunable<float>("TrollTamed", "ZoneRadius", 35f, 0f, 120f,
            "Metres around each own troll outside your area that stay loaded so it keeps farming (D-084; 35 since the user test of 2026-10-31: the furthest troll still farmed; 0 = off, the game's areas only).");
        /// <summary>
        /// Worked example: at 50 HP/s, a troll inside BedHealRange regains 500 HP in 10 seconds.
        /// </summary>
        public static readonly Tunable<float> BedHealPerSecond = new Tunable<float>("TrollTamed", "BedHealPerSecond", 50f, 0f, 500f,
            "HP per second own tamed trolls regain near the bed (D-085; 0 = off).");
        public static readonly Tunable<float> BedHealRange = new Tunable<float>("TrollTamed", "BedHealRange", 50f, 5f, 200f,
            "Metres around the bed where own tamed trolls regain BedHealPerSecond (D-085).");
        /// <summary>
        /// Compare DefendRange: a creature going for the player must be within 20 m of the troll by
        /// default, while attackers of the troll itself use the wider 50 m.
        /// </summary>
        public static readonly Tunable<float> GuardOwnerRange = new Tunable<float>("TrollTamed", "GuardOwnerRange", 20f, 5f, 60f,
            "Metres: a troll only runs at a creature that goes for the PLAYER when that creature is this close to the troll (D-081; creatures that attack the troll itself or hit the player: DefendRange).");
        /// <summary>
        /// An int with a lower bound of 2, so a single attacker never counts as a crowd.
        /// </summary>
        public static readonly Tunable<int> CrowdCount = new Tunable<int>("TrollTamed", "CrowdCount", 3, 2, 10,
            "This many creatures attacking the player / troll at once -> the troll does 4 ground slams first (D-065).");
        /// <summary>
        /// Worked example: a troll that dies at 100 s leaves the lists and frees its name at 160 s
        /// with the default.
        /// </summary>
        public static readonly Tunable<float> DeadKeepSeconds = new Tunable<float>("TrollTamed", "DeadKeepSeconds", 60f, 5f, 600f,
            "Seconds a dead troll stays in the F6 lists before it is removed and its name is free again (user: 60 s).");
        /// <summary>
        /// 0 turns the boost off; with the default 120 s, there are 30 tries in an hour against the
        /// game's own one try per 4000 s.
        /// </summary>
        public static readonly Tunable<float> SpawnBoostSeconds = new Tunable<float>("TrollTamed", "SpawnBoostSeconds", 120f, 0f, 1800f,
            "Seconds between troll spawn tries (100 % chance, day and night) near a slipper wearer without a tamed troll; the game's own entry tries every 4000 s with 5 % (D-059; 0 = off).");
        /// <summary>
        /// Together with SpawnBedMinRadius, the defaults limit boosted spawns to a ring from 200 m
        /// to 500 m around the bed.
        /// </summary>
        public static readonly Tunable<float> SpawnBedRadius = new Tunable<float>("TrollTamed", "SpawnBedRadius", 500f, 50f, 2000f,
            "Metres around the bed where troll spawns are boosted (D-084: cap 2 with the slippers and 0-1 tamed trolls, 6 with the whole set and up to 5; outside: the game's own rates).");
        /// <summary>
        /// Equal by default to NoHitRadius and DepotMinFromBed, so trolls wait within the same 15 m
        /// circle in which they never swing.
        /// </summary>
        public static readonly Tunable<float> HomeRadius = new Tunable<float>("TrollTamed", "HomeRadius", 15f, 5f, 60f,
            "D-097: metres from the bed where own trolls wait / are put on logout (never inside the house).");
        public static readonly Tunable<float> NoHitRadius = new Tunable<float>("TrollTamed", "NoHitRadius", 15f, 0f, 60f,
            "D-097: own tamed trolls never swing within this many metres of your bed (the house stays whole; 0 = off).");
        /// <summary>
        /// With the defaults, new depots stand between 15 and 50 m from the bed, starting where the
        /// 15 m no-swing circle ends.
        /// </summary>
        public static readonly Tunable<float> DepotMinFromBed = new Tunable<float>("TrollBackpack", "DepotMinFromBed", 15f, 3f, 100f,
            "D-097: nearest a new troll depot stands to the bed (m).");
        /// <summary>
        /// Also the distance at which a full troll unloads, so with the default a full troll starts
        /// unloading 50 m from the bed.
        /// </summary>
        public static readonly Tunable<float> DepotMaxFromBed = new Tunable<float>("TrollBackpack", "DepotMaxFromBed", 50f, 10f, 150f,
            "D-097: farthest a new troll depot stands from the bed (m); a full troll unloads once this close.");
        /// <summary>
        /// A lower bound of 0 lets boosted trolls spawn right up to the bed; the default keeps them
        /// 200 m away.
        /// </summary>
        public static readonly Tunable<float> SpawnBedMinRadius = new Tunable<float>("TrollTamed", "SpawnBedMinRadius", 200f, 0f, 1000f,
            "D-094: boosted trolls spawn in any biome, but never closer than this to the bed (they must not wreck the house before they are tamed). Black Forest trolls closer than this do not spawn either while the boost runs.");
        // ------------------------------------------------------------- F6 3D views (shared: slippers, costume)
        public static readonly Tunable<float> ViewerKeyLight = new Tunable<float>("Viewer", "KeyLight", 0.7f, 0f, 2f,
            "Main light of the F6 3D views (slippers, costume).");
        /// <summary>
        /// The three viewer lights are shared by the slipper and costume 3D views, so changing one
        /// affects both.
        /// </summary>
        public static readonly Tunable<float> ViewerFillLight = new Tunable<float>("Viewer", "FillLight", 0.25f, 0f, 1.5f,
            "Softer second light of the F6 3D views.");
        /// <summary>
        /// A grey level, so 0 means no ambient light and 1 full white.
        /// </summary>
        public static readonly Tunable<float> ViewerAmbient = new Tunable<float>("Viewer", "Ambient", 0.22f, 0f, 1f,
            "Light from everywhere in the F6 3D views (grey level 0 - 1).");
        /// <summary>
        /// Worked example: with 50 m, wood lying 40 m from a tamed troll goes into its backpack,
        /// while wood at 60 m does not.
        /// </summary>
        public static readonly Tunable<float> PickupRange = new Tunable<float>("TrollBackpack", "PickupRange", 50f, 5f, 100f,
            "Metres around a tamed troll from which wood, ores and scrap go into its backpack (user: 50 m).");
        /// <summary>
        /// Scales the 2 x 2 x 2 m construction, so the default 0.671 gives a backpack of about 1.34
        /// m per side.
        /// </summary>
        public static readonly Tunable<float> BackpackScale = new Tunable<float>("TrollBackpack", "Scale", 0.671f, 0.1f, 1.5f,
            "World size of the backpack (1 = the construction's 2 x 2 x 2 m).");
        /// <summary>
        /// This offset and the two after it are in metres from the Spine2 bone; the default -0.733
        /// sits on the other side from what the description calls positive.
        /// </summary>
        public static readonly Tunable<float> BackpackBack = new Tunable<float>("TrollBackpack", "Back", -0.733f, -1f, 3f,
            "Metres behind the troll's upper spine (Spine2) where the struts sit.");
        public static readonly Tunable<float> BackpackUp = new Tunable<float>("TrollBackpack", "Up", 0.127f, -3f, 3f,
            "Metres up (+) / down (-) from the upper spine.");
        public static readonly Tunable<float> BackpackSide = new Tunable<float>("TrollBackpack", "Side", 0f, -2f, 2f,
            "Metres to the troll's right (+) / left (-).");
        /// <summary>
        /// The three angles are in degrees; yaw alone allows a full turn of plus or minus 180.
        /// </summary>
        public static readonly Tunable<float> BackpackPitch = new Tunable<float>("TrollBackpack", "Pitch", 0f, -90f, 90f,
            "Tilt forward / back, degrees.");
        public static readonly Tunable<float> BackpackYaw = new Tunable<float>("TrollBackpack", "Yaw", 0f, -180f, 180f,
            "Turn around the up axis, degrees.");
        public static readonly Tunable<float> BackpackRoll = new Tunable<float>("TrollBackpack", "Roll", 0f, -90f, 90f,
            "Lean left / right, degrees.");
        // ------------------------------------------------------------- zone protection
        public static readonly Tunable<bool> ZoneClaimNearBand = new Tunable<bool>("TrollZones", "ClaimNearBand", false,
            "D-142: claim unowned objects also in kept zones the game already lists as near. OFF since the user tests of 2026-10-31 (the furthest troll still farmed, also with a 35 m radius); switch ON if a troll near the player stops harvesting.");

        // ------------------------------------------------------------- Troll Hubs
        public static readonly Tunable<float> HubNoSpawnRadius = new Tunable<float>("TrollHub", "NoSpawnRadius", 50f, 0f, 150f,
            "User 2026-11-06: no wild creature spawns within this many metres of a Troll Hub - the same base area a workbench has (the game's PlayerBase effect area), so raids behave as at a workbench. 0 = off. Read when the game starts (restart after a change); pieces already built get the new value after a restart too.");
        /// <summary>
        /// A font size bounded 5 to 100; the board widens with the name rather than wrapping it.
        /// </summary>
        public static readonly Tunable<float> HubSignFontSize = new Tunable<float>("TrollHub", "SignFontSize", 20f, 5f, 100f,
            "D-135: font size of the Troll Hub sign (user: 20 after the second test; F7 changes it live); the letters stay on one horizontal line, the board grows with the name.");
        // ------------------------------------------------------------- example
        public static readonly Tunable<float> ExampleSpeed = new Tunable<float>("Example", "ExampleSpeed", 1f, 0f, 10f,
            "Example dev-only value: replace or remove. Read it with ModSettings.ExampleSpeed.Value.");
        // ------------------------------------------------------------- slipper
        public static readonly Tunable<float> SlipperBrightness = new Tunable<float>("Slipper", "Brightness", 0.84f, 0.3f, 1.7f,
            "Brightness of the blue plush slipper (1 = as modelled; 0.84 = the user's choice, TEST-005).");
        /// <summary>
        /// Set separately from the slipper body, so the rim (0.88) and the body (0.84) can differ.
        /// </summary>
        public static readonly Tunable<float> SlipperRimBrightness = new Tunable<float>("Slipper", "RimBrightness", 0.88f, 0.3f, 1.7f,
            "Brightness of the fluffy rim around the opening (1 = as modelled; 0.88 = the user's choice, TEST-005).");
        // ------------------------------------------------------------- club
        public static readonly Tunable<float> ClubOutward = new Tunable<float>("Club", "TiltOutward", 20f, -60f, 60f,
            "Tilts the Troll Club's tip away from the head (degrees, + = outward).");
        /// <summary>
        /// The four club values are two tilts, a twist and a slide; only the slide is in metres,
        /// bounded to ±0.4.
        /// </summary>
        public static readonly Tunable<float> ClubUp = new Tunable<float>("Club", "TiltUp", 0f, -60f, 60f,
            "Tilts the Troll Club's tip up (+) / down (-), in degrees.");
        public static readonly Tunable<float> ClubTwist = new Tunable<float>("Club", "Twist", 0f, -180f, 180f,
            "Turns the Troll Club round its own length, in degrees.");
        /// <summary>
        /// Positive moves the grip further down the club.
        /// </summary>
        public static readonly Tunable<float> ClubSlide = new Tunable<float>("Club", "Slide", 0f, -0.4f, 0.4f,
            "Slides the Troll Club through the hand (metres, + = the hand holds it further down).");

        // --------------------------- riding
        public static readonly Tunable<bool> RideHandsOn = new Tunable<bool>("TrollRiding", "HandsOnReins", true,
            "The rider's hands hold the reins (arms bent to the hand positions below). Off = the plain animation.");
        /// <summary>
        /// Each hand sits this far from the middle line, so the default 0.22 puts the two hands
        /// 0.44 m apart.
        /// </summary>
        public static readonly Tunable<float> RideHandX = new Tunable<float>("TrollRiding", "HandSpread", 0.22f, 0f, 0.8f,
            "Hands: distance of each hand from the middle line (m).");
        public static readonly Tunable<float> RideHandY = new Tunable<float>("TrollRiding", "HandHeight", 0.15f, -0.6f, 0.8f,
            "Hands: height above the seat point (m, in the rider's frame).");
        public static readonly Tunable<float> RideHandZ = new Tunable<float>("TrollRiding", "HandForward", 0.5f, 0f, 1f,
            "Hands: how far in front of the seat point (m).");
        /// <summary>
        /// The three rider angles are in degrees; yaw allows ±90, while pitch and roll are limited
        /// to ±45.
        /// </summary>
        public static readonly Tunable<float> RideRiderYaw = new Tunable<float>("TrollRiding", "RiderYaw", 0f, -90f, 90f,
            "Rider turned left/right on the seat (degrees).");
        public static readonly Tunable<float> RideRiderPitch = new Tunable<float>("TrollRiding", "RiderPitch", 0f, -45f, 45f,
            "Rider leaning forward (+) / back (-) on the seat (degrees).");
        public static readonly Tunable<float> RideRiderRoll = new Tunable<float>("TrollRiding", "RiderRoll", 0f, -45f, 45f,
            "Rider leaning to the right (+) / left (-) on the seat (degrees).");
        /// <summary>
        /// Off brings back the older eased behaviour, in which RideSeatTilt decides how much lean
        /// reaches the rider during attacks.
        /// </summary>
        public static readonly Tunable<bool> RideSeatGlue = new Tunable<bool>("TrollRiding", "SeatGlue", true,
            "Rider glued to the chair: the seat point follows the chair's bone exactly in every frame, position and lean (on). Off = the older behaviour: eased while the troll stands, lean only in attacks.");
        /// <summary>
        /// A share from 0 to 1. Worked example: 0.5 with the seat leaning 20° tilts the rider 10°.
        /// </summary>
        public static readonly Tunable<float> RideSeatTilt = new Tunable<float>("TrollRiding", "SeatTilt", 1f, 0f, 1f,
            "Share of the seat's lean the rider takes over while the troll attacks or staggers (0 = the rider stays upright, 1 = leans exactly like the seat).");
        public static readonly Tunable<float> RideSeatWidth = new Tunable<float>("TrollRiding", "SeatWidth", 1f, 0.3f, 1.5f,
            "Width of the seat (1 = as modelled, smaller = narrower).");
        public static readonly Tunable<float> RideSeatX = new Tunable<float>("TrollRiding", "SeatX", 0f, -1.5f, 1.5f,
            "Seat position left/right (m, + = right of the troll).");
        public static readonly Tunable<float> RideSeatY = new Tunable<float>("TrollRiding", "SeatY", -0.5f, -3f, 3f,
            "Seat position up/down (m, relative to the seat anchor).");
        /// <summary>
        /// Its bounds 0 to 3 match the four entries of RideAnimations, so the default 3 selects
        /// "attach_chair".
        /// </summary>
        public static readonly Tunable<int> RideAnimation = new Tunable<int>("TrollRiding", "Animation", 3, 0, 3,
            "Rider pose: 0 lox, 1 asksvin, 2 moose, 3 chair (default; the hands are put on the reins by HandsOnReins). Takes effect on the next mount.");
        /// <summary>
        /// Ordered to match the RideAnimation numbers, so index 0 is the lox pose and index 3 the
        /// chair pose.
        /// </summary>
        internal static readonly string[] RideAnimations = { "attach_lox", "attach_asksvin", "attach_moose", "attach_chair" };
        /// <summary>
        /// Belongs with SeatX and SeatY above; positive moves the seat towards the troll's head.
        /// </summary>
        public static readonly Tunable<float> RideSeatZ = new Tunable<float>("TrollRiding", "SeatZ", -0.15f, -3f, 3f,
            "Seat position back/forward (m, + = towards the troll head).");
        /// <summary>
        /// BodyX, BodyY and BodyZ move only the straps and seat model, while SeatX/Y/Z move the
        /// seat point the rider is placed at.
        /// </summary>
        public static readonly Tunable<float> RideBodyX = new Tunable<float>("TrollRiding", "BodyX", 0f, -1f, 1f,
            "Straps + seat model left/right (m).");
        public static readonly Tunable<float> RideBodyY = new Tunable<float>("TrollRiding", "BodyY", 0f, -2f, 2f,
            "Straps + seat model up/down (m).");
        public static readonly Tunable<float> RideBodyZ = new Tunable<float>("TrollRiding", "BodyZ", 0f, -2f, 2f,
            "Straps + seat model back/forward (m).");
        /// <summary>
        /// The three head offsets move the bit and rings model independently of the straps.
        /// </summary>
        public static readonly Tunable<float> RideHeadX = new Tunable<float>("TrollRiding", "HeadX", 0f, -1f, 1f,
            "Bit + rings model left/right (m).");
        public static readonly Tunable<float> RideHeadY = new Tunable<float>("TrollRiding", "HeadY", 0f, -2f, 2f,
            "Bit + rings model up/down (m).");
        public static readonly Tunable<float> RideHeadZ = new Tunable<float>("TrollRiding", "HeadZ", 0f, -2f, 2f,
            "Bit + rings model back/forward (m).");
        /// <summary>
        /// A fraction of the leash length. Worked example: 0.12 on a 2 m leash sags about 0.24 m.
        /// </summary>
        public static readonly Tunable<float> RideLeashSag = new Tunable<float>("TrollRiding", "LeashSag", 0.12f, 0f, 0.6f,
            "How much the leash hangs between the bit and your hand (fraction of its length).");
        public static readonly Tunable<float> RideReinWiden = new Tunable<float>("TrollRiding", "ReinWiden", 1f, 0.6f, 2f,
            "How far out the reins pass beside the troll's head and neck (1 = default).");
        /// <summary>
        /// A width in metres, bounded 0.02 to 0.4; the default 0.1 is 10 cm.
        /// </summary>
        public static readonly Tunable<float> RideLeashWidth = new Tunable<float>("TrollRiding", "LeashWidth", 0.1f, 0.02f, 0.4f,
            "Width of the leather leash (m).");
    }
}

/*
 * Holds the mod's configuration in static fields. Bind attaches the on/off switches, the attack
 * key and the debug flag to a BepInEx config file, while the tuning values are declared as Tunable
 * fields that are created when the class is first used. Read-only properties combine the switches
 * into effective states: the master switch feeds each feature state, and the hub state is built on
 * the trolls state. Until Bind has run, the entry fields are null and every switch property
 * reports on. AttackKey and DebugLog have no null fallback, so they can only be read after Bind.
 */
using BepInEx.Configuration;
using KydlCore.Common;
using UnityEngine;

namespace SteveTheTroll.Configuration
{
    // Config of the mod: global switches + the troll values the user can tune in the *.cfg.
    internal static class ModSettings
    {
        // --- Mod switches -------------------------------------------------------------------------------
        // EnableAll is the master switch, ON by default. The per-feature switches are the second level,
        // within the master.
        public static ConfigEntry<bool> EnableAll;
        /// <summary>
        /// The properties below fold the master switch into each of these, so reading an entry's
        /// Value directly skips that gate.
        /// </summary>
        public static ConfigEntry<bool> SlippersEnable;
        public static ConfigEntry<bool> CostumeEnable;
        public static ConfigEntry<bool> TrollsEnable;
        public static ConfigEntry<bool> HubEnable;
        /// <summary>
        /// Has no gate of its own: HubAuto reads it without consulting EnableAll, TrollsEnable or
        /// HubEnable.
        /// </summary>
        public static ConfigEntry<bool> HubAutoAssign;

        // The attack key: look at a creature / tree / log / rock and press the key: your nearest tamed
        // troll attacks that object; looking at nothing: it goes farming. None = key off. Mouse3 (the
        // mouse's back button) by default.
        public static ConfigEntry<KeyCode> AttackKey;
        /// <summary>
        /// Bound and logged in Bind, but no property in this class reads it.
        /// </summary>
        public static ConfigEntry<bool> DebugLog;

        /// <summary>
        /// The null check covers the time before Bind. With no entry yet, the mod counts as on, so
        /// an early read does not switch anything off.
        /// </summary>
        public static bool On => EnableAll == null || EnableAll.Value;
        /// <summary>
        /// Each feature state passes the master state and the feature's own switch to
        /// Functions.IsOn. A missing entry again counts as on.
        /// </summary>
        public static bool SlippersOn => Functions.IsOn(On, SlippersEnable == null || SlippersEnable.Value);
        public static bool CostumeOn => Functions.IsOn(On, CostumeEnable == null || CostumeEnable.Value);
        public static bool TrollsOn => Functions.IsOn(On, TrollsEnable == null || TrollsEnable.Value);
        /// <summary>
        /// Built on TrollsOn rather than On, so the hub state depends on three entries in a chain:
        /// EnableAll, then TrollsEnable, then HubEnable.
        /// </summary>
        public static bool HubsOn => Functions.IsOn(TrollsOn, HubEnable == null || HubEnable.Value);
        /// <summary>
        /// Unlike the properties above, this is not combined with On, so it can report true while
        /// the whole mod is switched off.
        /// </summary>
        public static bool HubAuto => HubAutoAssign == null || HubAutoAssign.Value;

        // Binds the switches to the config file; true when every entry was bound.
        public static bool Bind(ConfigFile c)
        {
            // Called before the first c.Bind so that its result comes before any entry below is
            // bound. The array is handed to ApplyCommaFix only once all eight entries exist.
            string[] captured = ConfigTools.Capture(c);
            // ConfigFile.Bind takes the value already stored in the .cfg under this section and
            // key, or the given default when there is none. The text becomes the entry's
            // description in the file.
            EnableAll = c.Bind("General", "EnableAll", true,
                "Switches the whole mod on / off while playing. Off: no effects and no menus from this mod; things already built stay in the world.");
            SlippersEnable = c.Bind("Slippers", "Enable", true,
                "The Fluffy Slippers with the little plush trolls on your feet. Off: their menu tab goes away at once; the item itself is added when the game starts, so switching this on needs a game restart.");
            CostumeEnable = c.Bind("Costume", "Enable", true,
                "The troll costume (head, suit, trousers), the Troll Club and the set effects. Off: their menu tab goes away at once; the items are added when the game starts, so switching this on needs a game restart.");
            TrollsEnable = c.Bind("Trolls", "Enable", true,
                "Taming and farming of real trolls with the slippers, their backpack and depots, map pins and extra trolls near your bed. Off: the troll menu tabs and the background troll work (pick-up, depots, orders, map pins) stop at once; everything else follows after a game restart, and switching this on also needs a restart.");
            // The default is KeyCode.Mouse3. KeyCode.None is the value the description gives for
            // switching the key off.
            AttackKey = c.Bind("Trolls", "AttackKey", KeyCode.Mouse3,
                "Look at a creature, tree, log or rock and press this: your nearest tamed troll attacks / breaks it (Mouse3 = the mouse's back button, Mouse 4). Looking at nothing: it goes farming. None = off.");
            HubEnable = c.Bind("TrollHub", "Enable", true,
                "The Troll Hub building: where your trolls go when you log out and unload, with a sign you can name. Off: trolls use the bed and the Troll Hub tab goes away at once; the building is added when the game starts, so switching this on needs a game restart.");
            HubAutoAssign = c.Bind("TrollHub", "AutoAssign", true,
                "On: a troll you did not send to a hub yourself uses the hub nearest to it. Off: only trolls you assigned in the Troll Hub tab use a hub, the others use the bed.");
            DebugLog = c.Bind("DebugLog", "Enable", false,
                "Writes detailed lines about everything the mod does to the BepInEx log (for bug reports). Leave off while playing normally.");
            // Runs after every Bind and before the SettingChanged handler is attached, so any
            // value change made at this point produces no log line from that handler.
            ConfigTools.ApplyCommaFix(c, captured);
            // Takes the same ConfigFile after ApplyCommaFix, still before any event handler is
            // attached.
            ConfigTools.DropRemoved(c);
            // BepInEx raises SettingChanged when the entry's value changes while the game runs.
            // Only the master switch is logged this way. Because the handler is attached after
            // loading, the value read from the file at start is not reported by it.
            EnableAll.SettingChanged += (s, e) =>
                ModLog.Info("Config: EnableAll = " + EnableAll.Value.ToString()
                    + (EnableAll.Value ? ", the mod is on" : ", the mod is inert (no effects or menus)"));
            // Logs the gated states for slippers, costume and trolls but the raw Value for
            // EnableAll, AttackKey and DebugLog. The two hub switches are not part of this line.
            ModLog.Verbose("Config: bound (EnableAll " + EnableAll.Value.ToString() + ", slippers " + SlippersOn.ToString()
                + ", costume " + CostumeOn.ToString() + ", trolls " + TrollsOn.ToString() + ", attack key "
                + AttackKey.Value.ToString() + ", debug log " + DebugLog.Value.ToString() + ")");
            // False when any of the eight entries is null. None of the Tunable values are checked
            // here.
            return EnableAll != null && SlippersEnable != null && CostumeEnable != null && TrollsEnable != null
                && HubEnable != null && HubAutoAssign != null && AttackKey != null && DebugLog != null;
        }

        // --- Troll taming / combat values ---------------------------------------------------------------
        public static readonly Tunable<float> TameSeconds = new Tunable<float>("TrollTaming", "TameSeconds", 60f, 5f, 600f,
            "Seconds a wild troll needs a slipper wearer near it to become tamed (user: 60 s).");
        /// <summary>
        /// Like the c.Bind calls above, each Tunable names a section and a key, then a default.
        /// Numeric ones add two numbers that bracket the default, here 10 and 300 around 250 m.
        /// </summary>
        public static readonly Tunable<float> TameRange = new Tunable<float>("TrollTaming", "TameRange", 250f, 10f, 300f,
            "Metres from the wearer within which a wild troll is being tamed (user: 150 m; F7 value 250 m baked 2026-10-28).");
        /// <summary>
        /// With the defaults, this check distance (300 m) is larger than the taming distance (250
        /// m). So, per the descriptions, a troll being tamed within 250 m of a wearer whose own
        /// troll is already near enough to block a second taming.
        /// </summary>
        public static readonly Tunable<float> OwnTrollRange = new Tunable<float>("TrollTaming", "OwnTrollRange", 300f, 50f, 1000f,
            "Metres: a wearer whose own tamed troll is this close tames no second one; that troll walks to the wearer instead (user: 300 m).");
        /// <summary>
        /// The lower bound of 1 here and for DamageFactor keeps the configured multiplier from ever
        /// dropping below one.
        /// </summary>
        public static readonly Tunable<float> TamedHealthFactor = new Tunable<float>("TrollTamed", "HealthFactor", 3f, 1f, 10f,
            "Tamed troll max health x this (user: 3).");
        public static readonly Tunable<float> TamedDamageFactor = new Tunable<float>("TrollTamed", "DamageFactor", 3f, 1f, 10f,
            "Tamed troll attack damage x this (user: 3).");
        public static readonly Tunable<float> DefendRange = new Tunable<float>("TrollTamed", "DefendRange", 50f, 5f, 100f,
            "Metres: own tamed trolls this close defend the player when the player is hit (user: 50 m, TEST-021).");
        public static readonly Tunable<float> FarmRange = new Tunable<float>("TrollTamed", "FarmRange", 50f, 5f, 100f,
            "Metres around where a troll was sent (then around the owner's bed) in which it looks for its focus item (user: 50 m, TEST-021).");
        /// <summary>
        /// With the defaults, the farming searches widen step by step: 20 m (FarmQuickRange), then
        /// 50 m (FarmRange), then 150 m (FarmMaxRange), then 500 m (FarmLongRange). FarmLongRange's
        /// lower bound of 150 equals FarmMaxRange's default.
        /// </summary>
        public static readonly Tunable<float> FarmQuickRange = new Tunable<float>("TrollTamed", "FarmQuickRange", 20f, 5f, 60f,
            "Metres: first, fast search around the troll (focus item, then the other allowed items) (user: 20 m).");
        public static readonly Tunable<float> FarmMaxRange = new Tunable<float>("TrollTamed", "FarmMaxRange", 150f, 50f, 200f,
            "Metres: last search around the troll; nothing here -> it walks to the owner's bed (user: 150 m).");
        public static readonly Tunable<float> FarmLongRange = new Tunable<float>("TrollTamed", "FarmLongRange", 500f, 150f, 1000f,
            "Metres: long-range search around the troll, used only when nothing was found within FarmMaxRange. The troll walks towards the nearest source it knows of and then works as usual (user 2026-10-31: 500 m). Only objects this game session knows about are found (all of them in single player / on the host, the loaded area for a client on a dedicated server).");
        public static readonly Tunable<float> FarmReach = new Tunable<float>("TrollTamed", "FarmReach", 2f, 1f, 6f,
            "Metres (flat) from a tree trunk / log / rock at which a farming troll stops walking and swings (user: 2 m, TEST-021).");
        public static readonly Tunable<bool> FarmSkipYoung = new Tunable<bool>("TrollTamed", "SkipYoungGrowth", true,
            "D-153: farming trolls leave saplings and bushes (Bush01, Beech_small, FirTree_small, shrub ...) alone - only full trees, logs, rocks and other tall sources are farmed.");
        public static readonly Tunable<bool> DepotRemoveEmpty = new Tunable<bool>("TrollBackpack", "RemoveEmptyDepots", true,
            "D-155: a depot structure built by trolls (frame + its 4 chests) disappears as soon as all its chests are empty. Chests built by players are never touched.");
        public static readonly Tunable<float> AutoFarmSeconds = new Tunable<float>("TrollTamed", "AutoFarmSeconds", 120f, 10f, 600f,
            "Seconds a newly tamed troll waits at the player for an order; no order -> it farms the default priority on its own (user: 2 minutes).");
        /// <summary>
        /// The range starts at 0, so the off value named in the description can be reached.
        /// TameRange and FarmReach, for example, start above zero and cannot be switched off that
        /// way.
        /// </summary>
        public static readonly Tunable<float> HoldNearPlayerRange = new Tunable<float>("TrollTamed", "HoldNearPlayerRange", 4f, 0f, 15f,
            "Metres: a tamed troll that is not following stands still while a player is this close (D-063, to open the backpack; 0 = off).");
        public static readonly Tunable<bool> TrollMapPins = new Tunable<bool>("TrollTamed", "MapPins", true,
            "Shows each own tamed troll on the map (costume head icon) at its live / last known place (D-081).");
        /// <summary>
        /// An int Tunable: a whole number of trolls between 1 and 50, with a default of 15.
        /// </summary>
        public static readonly Tunable<int> GlobalTameCap = new Tunable<int>("TrollTaming", "GlobalTameCap", 15, 1, 50,
            "D-123: most living tamed trolls one player may have in total, near or far (user: 15).");
        /// <summary>
        /// Worked with the defaults: a tamed troll walking at, say, 4 m/s in 2 m of water is
        /// described as going 3 x 4 = 12 m/s. At 1 m depth it stays below the 1.5 m threshold.
        /// </summary>
        public static readonly Tunable<float> WadeDepth = new Tunable<float>("TrollTamed", "WadeDepth", 1.5f, 0.3f, 5f,
            "D-129: water depth (m) from which tamed trolls walk WadeFactor x faster (user: 3x speed from 1.5 m into the water).");
        public static readonly Tunable<float> WadeFactor = new Tunable<float>("TrollTamed", "WadeFactor", 3f, 1f, 5f,
            "D-129: tamed trolls walk / run this many times their vanilla speed in water from WadeDepth (user: 3x).");
        public static readonly Tunable<float> WaterKeepDistance = new Tunable<float>("TrollTamed", "WaterKeepDistance", 15f, 0f, 40f,
            "D-131: metres a following tamed troll keeps from you while it is in water (room to steer the boat; user: 15 m; 0 = off, the game's 3 m follow).");
        /// <summary>
        /// The only speed factor whose range goes below 1 (down to 0.5). WadeFactor, SpeedFactor
        /// and SwimTurnFactor all start at 1.
        /// </summary>
        public static readonly Tunable<float> SwimRunFactor = new Tunable<float>("TrollTamed", "SwimRunFactor", 3f, 0.5f, 5f,
            "D-122: tamed trolls swim up to this many times their vanilla run speed; following the player they match the player's speed (user: up to 300 %).");
        public static readonly Tunable<float> SwimFollowAdvantage = new Tunable<float>("TrollTamed", "SwimFollowAdvantage", 1.5f, 0f, 10f,
            "D-130: m/s a swimming tamed troll stays faster than the player it follows (so it catches up instead of only matching).");
        /// <summary>
        /// The range runs from 0.05, the value the description gives for vanilla, up to 1, which it
        /// describes as reaching swim speed at once.
        /// </summary>
        public static readonly Tunable<float> SwimAcceleration = new Tunable<float>("TrollTamed", "SwimAcceleration", 0.5f, 0.05f, 1f,
            "D-130: how quickly a swimming tamed troll reaches its swim speed (vanilla about 0.05; 1 = at once).");
        public static readonly Tunable<float> SwimTurnFactor = new Tunable<float>("TrollTamed", "SwimTurnFactor", 2f, 1f, 5f,
            "D-130: swimming tamed trolls turn this many times faster than vanilla.");
        public static readonly Tunable<float> TamedSpeedFactor = new Tunable<float>("TrollTamed", "SpeedFactor", 1.25f, 1f, 2f,
            "D-111: tamed trolls move and animate (walk, run, swings) this many times faster (user: +25 %).");
        /// <summary>
        /// With the defaults, the rage circle (10 m) lies well inside the defend circle (50 m), so
        /// per the descriptions only the closest own trolls go into rage, while farther ones within
        /// 50 m only defend.
        /// </summary>
        public static readonly Tunable<float> RageRange = new Tunable<float>("TrollTamed", "RageRange", 10f, 0f, 30f,
            "Metres: own trolls this close to the player go into rage when the player is hit - swinging non-stop at everything hostile around (D-082; 0 = off).");
        public static readonly Tunable<float> RageCalmSeconds = new Tunable<float>("TrollTamed", "RageCalmSeconds", 3f, 1f, 15f,
            "Seconds without a hit on the player before an enraged troll calms down (D-082).");
        public static readonly Tunable<float> CounterIgnoreSeconds = new Tunable<float>("TrollTamed", "CounterIgnoreSeconds", 15f, 0f, 120f,
            "Seconds a troll ignores hits on itself and keeps farming after it answered a hit (D-084: 3 slams / going for the enemy).");
        public static readonly Tunable<float> CounterChaseSeconds = new Tunable<float>("TrollTamed", "CounterChaseSeconds", 30f, 5f, 120f,
            "Longest a troll goes after a creature that hit it again after the quiet time (D-084), in seconds.");
        /// <summary>
        /// A lower bound of 0 is the described off value, which leaves loading to the game's own
        /// areas only.
        /// </summary>
        public static readonly Tunable<float> TrollZoneRadius = new Tunable<float>("TrollTamed", "ZoneRadius", 35f, 0f, 120f,
            "Metres around each own troll outside your area that stay loaded so it keeps farming (D-084; 35 since the user test of 2026-10-31: the furthest troll still farmed; 0 = off, the game's areas only).");
        public static readonly Tunable<float> BedHealPerSecond = new Tunable<float>("TrollTamed", "BedHealPerSecond", 50f, 0f, 500f,
            "HP per second own tamed trolls regain near the bed (D-085; 0 = off).");
        public static readonly Tunable<float> BedHealRange = new Tunable<float>("TrollTamed", "BedHealRange", 50f, 5f, 200f,
            "Metres around the bed where own tamed trolls regain BedHealPerSecond (D-085).");
        public static readonly Tunable<float> GuardOwnerRange = new Tunable<float>("TrollTamed", "GuardOwnerRange", 20f, 5f, 60f,
            "Metres: a troll only runs at a creature that goes for the PLAYER when that creature is this close to the troll (D-081; creatures that attack the troll itself or hit the player: DefendRange).");
        public static readonly Tunable<int> CrowdCount = new Tunable<int>("TrollTamed", "CrowdCount", 3, 2, 10,
            "This many creatures attacking the player / troll at once -> the troll does 4 ground slams first (D-065).");
        public static readonly Tunable<float> DeadKeepSeconds = new Tunable<float>("TrollTamed", "DeadKeepSeconds", 60f, 5f, 600f,
            "Seconds a dead troll stays in the F6 lists before it is removed and its name is free again (user: 60 s).");
        /// <summary>
        /// Zero is allowed here and is named as off. The upper bound of 1800 s is still below the
        /// 4000 s the description gives for the game's own interval.
        /// </summary>
        public static readonly Tunable<float> SpawnBoostSeconds = new Tunable<float>("TrollTamed", "SpawnBoostSeconds", 120f, 0f, 1800f,
            "Seconds between troll spawn tries (100 % chance, day and night) near a slipper wearer without a tamed troll; the game's own entry tries every 4000 s with 5 % (D-059; 0 = off).");
        public static readonly Tunable<float> SpawnBedRadius = new Tunable<float>("TrollTamed", "SpawnBedRadius", 500f, 50f, 2000f,
            "Metres around the bed where troll spawns are boosted (D-084: cap 2 with the slippers and 0-1 tamed trolls, 6 with the whole set and up to 5; outside: the game's own rates).");
        public static readonly Tunable<float> HomeRadius = new Tunable<float>("TrollTamed", "HomeRadius", 15f, 5f, 60f,
            "D-097: metres from the bed where own trolls wait / are put on logout (never inside the house).");
        /// <summary>
        /// HomeRadius and NoHitRadius both default to 15 m, and DepotMinFromBed below also defaults
        /// to 15 m.
        /// </summary>
        public static readonly Tunable<float> NoHitRadius = new Tunable<float>("TrollTamed", "NoHitRadius", 15f, 0f, 60f,
            "D-097: own tamed trolls never swing within this many metres of your bed (the house stays whole; 0 = off).");
        public static readonly Tunable<float> DepotMinFromBed = new Tunable<float>("TrollBackpack", "DepotMinFromBed", 15f, 3f, 100f,
            "D-097: nearest a new troll depot stands to the bed (m).");
        /// <summary>
        /// With the defaults, a new troll depot stands between 15 and 50 m from the bed.
        /// </summary>
        public static readonly Tunable<float> DepotMaxFromBed = new Tunable<float>("TrollBackpack", "DepotMaxFromBed", 50f, 10f, 150f,
            "D-097: farthest a new troll depot stands from the bed (m); a full troll unloads once this close.");
        /// <summary>
        /// Taken with SpawnBedRadius, the defaults describe a ring around the bed from 200 m out to
        /// 500 m where boosted spawns happen.
        /// </summary>
        public static readonly Tunable<float> SpawnBedMinRadius = new Tunable<float>("TrollTamed", "SpawnBedMinRadius", 200f, 0f, 1000f,
            "D-094: boosted trolls spawn in any biome, but never closer than this to the bed (they must not wreck the house before they are tamed). Black Forest trolls closer than this do not spawn either while the boost runs.");

        // Viewer (F6 3D views).
        public static readonly Tunable<float> ViewerKeyLight = new Tunable<float>("Viewer", "KeyLight", 0.7f, 0f, 2f,
            "Main light of the F6 3D views (slippers, costume).");
        /// <summary>
        /// The fill light defaults to about a third of the key light (0.25 against 0.7). Ambient is
        /// a grey level from 0 to 1.
        /// </summary>
        public static readonly Tunable<float> ViewerFillLight = new Tunable<float>("Viewer", "FillLight", 0.25f, 0f, 1.5f,
            "Softer second light of the F6 3D views.");
        public static readonly Tunable<float> ViewerAmbient = new Tunable<float>("Viewer", "Ambient", 0.22f, 0f, 1f,
            "Light from everywhere in the F6 3D views (grey level 0 - 1).");

        // Backpack pickup: nearby wood / ores / scrap go into the tamed troll.
        public static readonly Tunable<float> PickupRange = new Tunable<float>("TrollBackpack", "PickupRange", 50f, 5f, 100f,
            "Metres around a tamed troll from which wood, ores and scrap go into its backpack (user: 50 m).");

        // Backpack placement on the troll's back. Metres (+ = troll's right) and degrees, relative to the
        // troll's upper spine (Spine2).
        public static readonly Tunable<float> BackpackScale = new Tunable<float>("TrollBackpack", "Scale", 0.671f, 0.1f, 1.5f,
            "World size of the backpack (1 = the construction's 2 x 2 x 2 m).");
        /// <summary>
        /// With Scale at its default 0.671, the 2 m construction named in the Scale description
        /// comes out at about 1.34 m per side. These offsets position that scaled pack against
        /// Spine2.
        /// </summary>
        public static readonly Tunable<float> BackpackBack = new Tunable<float>("TrollBackpack", "Back", -0.733f, -1f, 3f,
            "Metres behind the troll's upper spine (Spine2) where the struts sit.");
        public static readonly Tunable<float> BackpackUp = new Tunable<float>("TrollBackpack", "Up", 0.127f, -3f, 3f,
            "Metres up (+) / down (-) from the upper spine.");
        public static readonly Tunable<float> BackpackSide = new Tunable<float>("TrollBackpack", "Side", 0f, -2f, 2f,
            "Metres to the troll's right (+) / left (-).");
        public static readonly Tunable<float> BackpackPitch = new Tunable<float>("TrollBackpack", "Pitch", 0f, -90f, 90f,
            "Tilt forward / back, degrees.");
        /// <summary>
        /// Yaw may turn a full circle (±180 degrees), while Pitch and Roll stop at ±90.
        /// </summary>
        public static readonly Tunable<float> BackpackYaw = new Tunable<float>("TrollBackpack", "Yaw", 0f, -180f, 180f,
            "Turn around the up axis, degrees.");
        public static readonly Tunable<float> BackpackRoll = new Tunable<float>("TrollBackpack", "Roll", 0f, -90f, 90f,
            "Lean left / right, degrees.");
        /// <summary>
        /// Defaults to off. The description names switching it on when a troll near the player
        /// stops harvesting.
        /// </summary>
        public static readonly Tunable<bool> ZoneClaimNearBand = new Tunable<bool>("TrollZones", "ClaimNearBand", false,
            "D-142: claim unowned objects also in kept zones the game already lists as near. OFF since the user tests of 2026-10-31 (the furthest troll still farmed, also with a 35 m radius); switch ON if a troll near the player stops harvesting.");

        // Troll Hub sign.
        public static readonly Tunable<float> HubSignFontSize = new Tunable<float>("TrollHub", "SignFontSize", 20f, 5f, 100f,
            "D-135: font size of the Troll Hub sign (user: 20 after the second test; F7 changes it live); the letters stay on one horizontal line, the board grows with the name.");

        public static readonly Tunable<float> ExampleSpeed = new Tunable<float>("Example", "ExampleSpeed", 1f, 0f, 10f,
            "Example dev-only value: replace or remove. Read it with ModSettings.ExampleSpeed.Value.");

        // Slipper appearance.
        public static readonly Tunable<float> SlipperBrightness = new Tunable<float>("Slipper", "Brightness", 0.84f, 0.3f, 1.7f,
            "Brightness of the blue plush slipper (1 = as modelled; 0.84 = the user's choice, TEST-005).");
        /// <summary>
        /// Both brightness values use 1 as the modelled look. The defaults 0.84 and 0.88 darken the
        /// slipper and its rim slightly, within a shared range of 0.3 to 1.7.
        /// </summary>
        public static readonly Tunable<float> SlipperRimBrightness = new Tunable<float>("Slipper", "RimBrightness", 0.88f, 0.3f, 1.7f,
            "Brightness of the fluffy rim around the opening (1 = as modelled; 0.88 = the user's choice, TEST-005).");
        // Troll Club hand placement.
        public static readonly Tunable<float> ClubOutward = new Tunable<float>("Club", "TiltOutward", 20f, -60f, 60f,
            "Tilts the Troll Club's tip away from the head (degrees, + = outward).");
        /// <summary>
        /// The two tilts share a ±60 degree range, while Twist below may turn the club fully round
        /// (±180).
        /// </summary>
        public static readonly Tunable<float> ClubUp = new Tunable<float>("Club", "TiltUp", 0f, -60f, 60f,
            "Tilts the Troll Club's tip up (+) / down (-), in degrees.");
        public static readonly Tunable<float> ClubTwist = new Tunable<float>("Club", "Twist", 0f, -180f, 180f,
            "Turns the Troll Club round its own length, in degrees.");
        /// <summary>
        /// Measured in metres, unlike the three angles above, so the bounds of ±0.4 let the club
        /// slide at most 40 cm either way through the hand.
        /// </summary>
        public static readonly Tunable<float> ClubSlide = new Tunable<float>("Club", "Slide", 0f, -0.4f, 0.4f,
            "Slides the Troll Club through the hand (metres, + = the hand holds it further down).");
    }
}

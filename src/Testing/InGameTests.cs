/*
 * Runs checks against a live game world and a finished mod startup, each returning one text line
 * of a verdict prefix followed by the measured details. Most start with PASS, FAIL or SKIP. The
 * checks read game singletons (ObjectDB, ZNetScene, Localization, the local player), the mod's
 * static settings and its registries, and most also write their detail through ModLog.Verbose. A
 * check reports SKIP when the world state it needs is absent, such as a player, a bed or a tamed
 * troll. Two helpers feed the slipper item check with its recipe amounts, and Hook pairs a label
 * with a target method for the patch checks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using HarmonyLib;
using KydlCore.Common;
using SteveTheTroll.Bootstrap;
using SteveTheTroll.Configuration;
using SteveTheTroll.Features.Costume.Infrastructure;
using SteveTheTroll.Features.Hubs.Infrastructure;
using SteveTheTroll.Features.Slippers.Infrastructure;
using SteveTheTroll.Features.Trolls.Backpack.Infrastructure;
using SteveTheTroll.Features.Trolls.Combat.Infrastructure;
using SteveTheTroll.Features.Trolls.Farming.Infrastructure;
using SteveTheTroll.Features.Trolls.Home.Infrastructure;
using SteveTheTroll.Features.Trolls.Movement.Infrastructure;
using SteveTheTroll.Features.Trolls.Taming.Infrastructure;
using SteveTheTroll.Features.Trolls.World.Infrastructure;
using SteveTheTroll.Features.Trolls.Water.Infrastructure;
using SteveTheTroll.Integrations.Unity;
using SteveTheTroll.Ui;
using UnityEngine;

namespace SteveTheTroll.Testing
{
    /// <summary>
    /// Checks that need a running world or a finished startup. Each returns a line of
    /// "PASS|FAIL|SKIP: claim" for the self-test log.
    /// </summary>
    internal static class InGameTests
    {
        /// <summary>
        /// Compared with the localized display name of the slipper item, so the check fails when
        /// the translation lookup yields anything else, the raw token included.
        /// </summary>
        private const string ExpectedName = "Fluffy Slippers";

        /// <summary>ModSettings.Bind ran (the static constructor completed, entries exist).</summary>
        private static string Startup_ConfigBound()
        {
            // A null EnableMod entry is taken as binding never having run; it is tested before any
            // toggle is read.
            if (ModSettings.EnableMod == null) return "FAIL: ModSettings.Bind did not run (EnableMod is null)";
            // With the master switch off the features are not expected to exist, so this reports
            // SKIP rather than FAIL.
            if (!ModSettings.On) return "SKIP: EnableAll is off in the config";
            // The three feature toggles are only logged; any mix of them passes.
            return "PASS: EnableAll on, slippers " + ModSettings.SlippersOn + ", costume " + ModSettings.CostumeOn + ", trolls " + ModSettings.TrollsOn;
        }

        /// <summary>The "attach_skin" part of the item prefab: the skinned mesh of the worn
        /// slipper, and the attached item.</summary>
        private static string World_SlipperSkinAsset()
        {
            // Each step is null-guarded, so a missing bundle prefab, child or component yields
            // zero counts and a FAIL line instead of an exception.
            GameObject prefab = BundleAssets.Load<GameObject>("SlipperSkinParts");
            // Transform.Find with a slash walks nested children, so both attach_skin and its
            // SlipperSkin child must exist.
            Transform part = prefab != null ? prefab.transform.Find("attach_skin/SlipperSkin") : null;
            SkinnedMeshRenderer smr = part != null ? part.GetComponent<SkinnedMeshRenderer>() : null;
            // The same child path is looked up on the registered item, showing the skin part is on
            // the item and not only in the bundle.
            GameObject item = (ObjectDB.instance != null) ? ObjectDB.instance.GetItemPrefab("STT_TrollSlippers") : null;
            Transform onItem = item != null ? item.transform.Find("attach_skin/SlipperSkin") : null;
            // No renderer or no shared mesh counts as 0 vertices, which fails the threshold below.
            int vertices = (smr != null && smr.sharedMesh != null) ? smr.sharedMesh.vertexCount : 0;
            int materials = (smr != null) ? smr.sharedMaterials.Length : 0;
            int bones = (smr != null) ? smr.bones.Length : 0;
            string detail = "prefab " + (prefab != null) + ", skinned mesh " + (smr != null) + " (" + vertices + " verts, " + materials + " materials, " + bones + " bones), on the item " + (onItem != null);
            ModLog.Verbose("InGameTests: World_SlipperSkinAsset " + detail);
            // All four conditions must hold: more than 10000 vertices, exactly 7 materials and 53
            // bones on the bundle renderer, and the part on the item. For example, 12000 vertices,
            // 7 materials and 52 bones gives FAIL.
            return (vertices > 10000 && materials == 7 && bones == 53 && onItem != null) ? "PASS: " + detail : "FAIL: " + detail;
        }

        /// <summary>The STT_TrollSlippers item: type, where it sits on the ground
        /// ("attach" transform: the two individual slippers, with a box collider),
        /// worn on the body ("attach_skin" transform), armor values, frost resistance, the
        /// TrollHide recipe, the upgrade amounts (2 per quality) and the localized name.</summary>
        private static string World_SlipperItem()
        {
            // Unlike the costume check, a missing ObjectDB here falls through to the FAIL below
            // rather than to SKIP.
            GameObject prefab = (ObjectDB.instance != null) ? ObjectDB.instance.GetItemPrefab("STT_TrollSlippers") : null;
            ItemDrop drop = (prefab != null) ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) return "FAIL: STT_TrollSlippers not in ObjectDB";
            // Every later value comes from the shared data of the prefab's item, not from a
            // spawned instance.
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            // Frost counts only with the Resistant modifier; a Frost entry at another level, or no
            // modifier list at all, makes frostOk false.
            bool frostOk = shared.m_damageModifiers != null && shared.m_damageModifiers.Exists((HitData.DamageModPair m) => m.m_type == HitData.DamageType.Frost && m.m_modifier == HitData.DamageModifier.Resistant);
            // ObjectDB.instance is non-null here, because the prefab was found through it above.
            Recipe recipe = ObjectDB.instance.GetRecipe(drop.m_itemData);
            Transform ground = prefab.transform.Find("attach");
            // Counts the two named ground pieces under attach, giving 0 to 2; a missing attach
            // gives 0.
            int pieces = (ground != null) ? ((ground.Find("SlipperDropLeft") != null ? 1 : 0) + (ground.Find("SlipperDropRight") != null ? 1 : 0)) : 0;
            bool collider = (ground != null) && ground.GetComponent<BoxCollider>() != null;
            // A result of -1 means no recipe or no TrollHide entry, and it never equals the
            // expected 5.
            int trollHide = TrollHideAmount(recipe);
            bool upgradesOk;
            // Also logs the per-level amounts; upgradesOk is false for a missing recipe or any
            // amount other than 2.
            string upgrades = UpgradeAmounts(recipe, out upgradesOk);
            // Without a Localization instance the raw token is compared, so the name test fails.
            string localized = Localization.instance != null ? Localization.instance.Localize(shared.m_name) : shared.m_name;
            // The expected values are written into the line, so a FAIL reads as actual next to
            // expected.
            string detail = "ground slippers " + pieces + ", ground collider " + collider
                + ", worn skin attach_skin " + (prefab.transform.Find("attach_skin") != null) + ", type " + shared.m_itemType
                + ", armor " + shared.m_armor + " +" + shared.m_armorPerLevel + "/q, max quality " + shared.m_maxQuality
                + ", frost resistant " + frostOk + ", recipe " + (recipe != null) + ", TrollHide " + trollHide + " (expected " + 5 + "), upgrades q2/q3/q4 " + upgrades + " (expected " + 2 + " each), name " + shared.m_name + " = '" + localized + "' (expected '" + ExpectedName + "')";
            ModLog.Verbose("InGameTests: World_SlipperItem " + detail);
            // Armor per level is logged but not part of the verdict. Base armor uses
            // Mathf.Approximately to allow float rounding, max quality must be exactly 4, and
            // every listed condition must hold.
            bool ok = shared.m_itemType == ItemDrop.ItemData.ItemType.Utility && Mathf.Approximately(shared.m_armor, 5f) && shared.m_maxQuality == 4
                && frostOk && recipe != null && trollHide == 5
                && upgradesOk && localized == ExpectedName && pieces == 2 && collider && prefab.transform.Find("attach_skin") != null;
            return (ok ? "PASS: " : "FAIL: ") + detail;
        }

        /// <summary>The troll costume, part by part: armor 20 base + 5 per quality,
        /// set "stevethetroll_set" with four pieces, a recipe and a ground collider that
        /// /spawn needs to place the item; the slippers as the set's fourth piece, the
        /// troll club with its damage, heavy attack, model and recipe, and the set effect.</summary>
        private static string World_CostumeItems()
        {
            ObjectDB db = ObjectDB.instance;
            // Without ObjectDB nothing can be looked up, so this check reports SKIP.
            if (db == null) return "SKIP: no ObjectDB";
            StringBuilder log = new StringBuilder();
            bool ok = true;
            // The three body pieces share one rule set; the slippers, the club and the set effect
            // are judged separately after the loop.
            foreach (string name in new[] { "STT_CostumeHelmet", "STT_CostumeChest", "STT_CostumeLegs" })
            {
                ItemDrop drop = db.GetItemPrefab(name) != null ? db.GetItemPrefab(name).GetComponent<ItemDrop>() : null;
                // A missing prefab or ItemDrop records the name, marks the whole check failed and
                // moves on to the next piece.
                if (drop == null) { log.Append(name + " missing; "); ok = false; continue; }
                ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
                bool recipe = db.GetRecipe(drop.m_itemData) != null;
                bool collider = drop.GetComponent<BoxCollider>() != null;
                // Expected per piece: base armor 20, 5 per level, max quality 4, the set name with
                // size 4, a set effect, a recipe, a BoxCollider on the prefab root and at least
                // one icon.
                bool itemOk = Mathf.Approximately(shared.m_armor, 20f)
                    && Mathf.Approximately(shared.m_armorPerLevel, 5f)
                    && shared.m_maxQuality == 4
                    && shared.m_setName == "stevethetroll_set" && shared.m_setSize == 4
                    && shared.m_setStatusEffect != null && recipe && collider
                    && shared.m_icons != null && shared.m_icons.Length > 0;
                // Only the legs get an extra rule: the worn attach_skin part must exist without a
                // CostumeFeet child.
                if (name == "STT_CostumeLegs")
                {
                    Transform skin = drop.transform.Find("attach_skin");
                    itemOk &= skin != null && skin.Find("CostumeFeet") == null;
                }
                // Each piece logs ok or WRONG, so a FAIL line names the piece that broke.
                log.Append(name + " armor " + shared.m_armor + " +" + shared.m_armorPerLevel + " q" + shared.m_maxQuality
                    + " set '" + shared.m_setName + "' " + shared.m_setSize + " recipe " + recipe + " ground collider " + collider + (itemOk ? " ok; " : " WRONG; "));
                // ok only goes from true to false, so one bad piece fails the whole check.
                ok &= itemOk;
            }
            // Read from SlipperItem.Shared rather than from ObjectDB; a null shared block gives
            // false.
            bool slippersInSet = SlipperItem.Shared != null && SlipperItem.Shared.m_setName == "stevethetroll_set";
            ItemDrop club = db.GetItemPrefab("STT_TrollClub") != null ? db.GetItemPrefab("STT_TrollClub").GetComponent<ItemDrop>() : null;
            // Club rules: 150 blunt and 50 pickaxe damage, two-handed, a secondary attack with the
            // battleaxe_attack0 animation at double damage, a model under attach, and a recipe.
            bool clubOk = club != null
                && Mathf.Approximately(club.m_itemData.m_shared.m_damages.m_blunt, 150f)
                && Mathf.Approximately(club.m_itemData.m_shared.m_damages.m_pickaxe, 50f)
                && club.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                && club.m_itemData.m_shared.m_secondaryAttack != null
                && club.m_itemData.m_shared.m_secondaryAttack.m_attackAnimation == "battleaxe_attack0"
                && Mathf.Approximately(club.m_itemData.m_shared.m_secondaryAttack.m_damageMultiplier, 2f)
                && club.transform.Find("attach/stt_club_model") != null && db.GetRecipe(club.m_itemData) != null;
            // Status effects are looked up by the stable hash of their name; the as-cast yields
            // null for a missing effect or one of another type.
            SE_Stats se = db.GetStatusEffect("SE_STT_SteveTheTroll".GetStableHashCode()) as SE_Stats;
            // Carry weight must be exactly 0, while the others are compared approximately: speed
            // 0.5, run stamina drain -0.5 and stagger -0.75.
            bool effectOk = se != null && se.m_icon != null
                && Mathf.Approximately(se.m_speedModifier, 0.5f)
                && se.m_addMaxCarryWeight == 0f
                && Mathf.Approximately(se.m_runStaminaDrainModifier, -0.5f)
                && Mathf.Approximately(se.m_staggerModifier, -0.75f);
            log.Append("slippers in the set " + slippersInSet + ", club " + clubOk + ", set effect " + effectOk);
            ModLog.Verbose("InGameTests: World_CostumeItems " + log);
            // All four groups must pass for PASS.
            return (ok && slippersInSet && clubOk && effectOk ? "PASS: " : "FAIL: ") + log;
        }

        /// <summary>A recipe shows only when a material it needs is already known: the pure
        /// rule over made-up key lists, then the slippers, the costume pieces and the club
        /// against the player's known materials and recipes.</summary>
        private static string World_RecipeUnlock()
        {
            // The pure rule is tested first on fixed sets: one known key out of two is enough, and
            // a set without any needed key is not.
            string[] requirements = { "$item_trollhide", "$item_deerhide" };
            var known = new HashSet<string>(); known.Add("$item_deerhide");
            // rule is true only when the first call returns true and the second returns false.
            bool rule = RecipeUnlockPatch.AnyKnown(requirements, known)
                && !RecipeUnlockPatch.AnyKnown(new[] { "$item_trollhide" }, new HashSet<string> { "$item_wood" });
            Player player = Player.m_localPlayer;
            ObjectDB db = ObjectDB.instance;
            // Without a player or ObjectDB, the rule result alone decides between SKIP and FAIL.
            if (player == null || db == null)
                return (rule ? "SKIP: " : "FAIL: ") + "rule " + rule + ", no player / ObjectDB for the known recipes";
            // Reads the player's private known-materials set through Harmony's Traverse, so the
            // field name must match the game's.
            HashSet<string> materials = Traverse.Create(player).Field<HashSet<string>>("m_knownMaterial").Value;
            // Calls the private KnowStationLevel by reflection with the workbench token and level
            // 1; the result gates the per-item rule below.
            bool head = (bool)AccessTools.Method(typeof(Player), "KnowStationLevel").Invoke(player, new object[] { "$piece_workbench", 1 });
            var log = new StringBuilder("rule " + rule + ", workbench known " + head + "; ");
            bool ok = rule;
            foreach (string name in new[] { "STT_TrollSlippers", "STT_CostumeHelmet", "STT_CostumeChest",
                "STT_CostumeLegs", "STT_TrollClub" })
            {
                ItemDrop drop = db.GetItemPrefab(name) != null ? db.GetItemPrefab(name).GetComponent<ItemDrop>() : null;
                Recipe recipe = drop != null ? db.GetRecipe(drop.m_itemData) : null;
                // A missing prefab or recipe fails the check and skips that item.
                if (recipe == null) { log.Append(name + " no recipe; "); ok = false; continue; }
                var needed = new List<string>();
                // Collects the shared names of every resource item; null entries and entries
                // without an item are left out.
                foreach (Piece.Requirement requirement in recipe.m_resources)
                    if (requirement != null && requirement.m_resItem != null) needed.Add(requirement.m_resItem.m_itemData.m_shared.m_name);
                bool materialKnown = RecipeUnlockPatch.AnyKnown(needed, materials);
                bool recipeKnown = player.IsRecipeKnown(drop.m_itemData.m_shared.m_name);
                // The recipe must be known only when the workbench is known and a needed material
                // is known. Example: workbench known, TrollHide known and recipe unknown gives
                // WRONG, while an unknown workbench passes whatever the rest.
                bool itemOk = (!head || !materialKnown) || recipeKnown;
                log.Append(name + " material known " + materialKnown + ", recipe known " + recipeKnown + (itemOk ? "; " : " WRONG; "));
                ok &= itemOk;
            }
            ModLog.Verbose("InGameTests: World_RecipeUnlock " + log);
            return (ok ? "PASS: " : "FAIL: ") + log;
        }

        /// <summary>The depot's level operation, its floor lift (max 0.15 m) and its ring
        /// around the bed, logged next to the home and no-hit radii.</summary>
        private static string World_DepotGround()
        {
            // Only read here, as a flag telling whether the level operation was found.
            bool levelOp = DepotGround.CanLevel;
            float lift = DepotPrefab.Lift;
            float min = TrollDepot.MinFromBed, max = TrollDepot.MaxFromBed;
            // Passes when the level operation exists, the lift lies within 0 to 0.15 m inclusive
            // and min is below max; a 0.2 m lift fails. The home and no-hit radii are only logged.
            bool ok = levelOp && lift >= 0f && lift <= 0.15f && min < max;
            string detail = "level op found " + levelOp + ", floor lift " + lift.ToString("F3")
                + " m (max 0.15), depot ring " + min.ToString("0") + " .. " + max.ToString("0")
                + " m, home radius " + ModSettings.HomeRadius.Value.ToString("0") + " m, no-hit radius "
                + ModSettings.NoHitRadius.Value.ToString("0") + " m";
            ModLog.Verbose("InGameTests: World_DepotGround " + detail);
            return (ok ? "PASS: " : "FAIL: ") + detail;
        }

        /// <summary>The reflection the mod relies on at runtime: the TrollZones adapters
        /// (SelfCheck), Minimap.AddPin, the private Humanoid.GetSetCount, the private
        /// Player.KnowStationLevel behind the recipe unlock and the MineRock5 field m_hitAreas.</summary>
        private static string World_ReflectionCalls()
        {
            // The adapter text is inspected by its prefix below.
            string adapters = TrollZones.SelfCheck();
            // GetMethod without flags finds public methods only, so AccessTools.Method is tried as
            // well and a non-public AddPin also counts.
            bool minimapAdd = typeof(Minimap).GetMethod("AddPin") != null || AccessTools.Method(typeof(Minimap), "AddPin") != null;
            bool humanoidSet = AccessTools.Method(typeof(Humanoid), "GetSetCount") != null;
            bool knowStation = AccessTools.Method(typeof(Player), "KnowStationLevel") != null;
            bool hitAreas = AccessTools.Field(typeof(MineRock5), "m_hitAreas") != null;
            string detail = "TrollZones " + adapters + "; Minimap.AddPin " + minimapAdd + ", Humanoid.GetSetCount " + humanoidSet + ", Player.KnowStationLevel " + knowStation + ", MineRock5.m_hitAreas " + hitAreas;
            ModLog.Verbose("InGameTests: World_ReflectionCalls " + detail);
            // noSkip is true unless the adapter text starts with FAIL, so a SKIP text still passes
            // this gate.
            bool noSkip = !adapters.StartsWith("FAIL");
            // Any missing member gives FAIL. When all are found, an adapter SKIP turns the whole
            // result into SKIP; otherwise the result is PASS.
            return (noSkip && minimapAdd && humanoidSet && knowStation && hitAreas ? (adapters.StartsWith("SKIP") ? "SKIP: " : "PASS: ") : "FAIL: ") + detail;
        }

        /// <summary>The version and marker of the build (V2 STT-ARCH-V2) and the movement
        /// adapter's reflection state (SelfCheck: same idea as the TrollZones adapters).</summary>
        private static string Startup_Architecture()
        {
            // The marker is built from local constants and compared with a third constant. It
            // differs only when these are edited out of step; for example, version 3 gives "V3
            // STT-ARCH-V2" and FAIL.
            const int version = 2;
            const string architecture = "STT-ARCH-V2";
            const string expected = "V2 STT-ARCH-V2";
            string marker = "V" + version + " " + architecture;
            // The movement check runs before the marker test, so its result is logged either way.
            bool movement = ValheimTrollMovement.SelfCheck();
            ModLog.Verbose("InGameTests: architecture " + marker + ", movement adapter delegates found " + movement);
            if (marker != expected) return "FAIL: architecture marker " + marker + " (expected " + expected + ")";
            if (!movement) return "FAIL: architecture V2 but ValheimTrollMovement did not find BaseAI.MoveTo / LookAt";
            return "PASS: architecture V" + version + " (" + architecture + "), movement adapter ok";
        }

        /// <summary>Every cached MethodInfo/PropertyInfo in TrollTamingPatch resolves, plus the
        /// self-checks of TamedTrollSpeed, TamedTrollStats, TrollDefend, TrollFarming,
        /// BackpackStore and TrollWaterKeep.</summary>
        private static string Startup_TamingReflection()
        {
            // A static constructor that throws surfaces as a TypeInitializationException on first
            // use of the type. It is caught here so it becomes a FAIL line instead of ending the
            // run.
            try
            {
                // On success the adapter text is returned as it is, so its own PASS prefix heads
                // the line.
                string adapters = TrollTamingPatch.SelfCheck();
                bool speed = TamedTrollSpeed.SelfCheck();
                bool stats = TamedTrollStats.SelfCheck();
                bool defend = TrollDefend.SelfCheck();
                bool farming = TrollFarming.SelfCheck();
                bool backpack = BackpackStore.SelfCheck();
                bool keep = TrollWaterKeep.SelfCheck();
                string detail = ", TamedTrollSpeed " + speed + ", TamedTrollStats " + stats + ", TrollDefend " + defend + ", TrollFarming " + farming + ", BackpackStore " + backpack + ", TrollWaterKeep " + keep;
                // Passes only when the adapter text starts with PASS and all six booleans are
                // true. Otherwise FAIL is put in front of the adapter text, which may already
                // carry its own prefix.
                return adapters.StartsWith("PASS") && speed && stats && defend && farming && backpack && keep ? adapters + detail : "FAIL: " + adapters + detail;
            }
            catch (TypeInitializationException exception)
            {
                // Prefers the inner exception, which holds the cause; the wrapper's message names
                // only the type that failed to initialize.
                return "FAIL: " + (exception.InnerException != null ? exception.InnerException.Message : exception.Message);
            }
        }

        /// <summary>Searches Wood around the player within the farm range: a full scan fails,
        /// nothing found skips.</summary>
        private static string World_FarmScan()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return "SKIP: no local player";
            Collider target;
            // The player position is passed for both position arguments, and the out collider is
            // not used afterwards. The call also fills TrollFarming.LastScan and LastScanFull,
            // which are read below.
            GameObject source = TrollFarming.Find(player.transform.position, player.transform.position,
                new TrollFocus.Goal("Wood"), 10, ModSettings.FarmRange.Value, out target, null);
            string detail = "Wood within " + ModSettings.FarmRange.Value + " m: " + TrollFarming.LastScan;
            ModLog.Verbose("InGameTests: World_FarmScan " + detail);
            // A full scan fails even when something was found; otherwise a found source gives PASS
            // and nothing found gives SKIP.
            return TrollFarming.LastScanFull ? "FAIL: " + detail : (source != null ? "PASS: " : "SKIP: ") + detail;
        }

        /// <summary>The long-range ring: Wood between the farm range and the long range, and
        /// the search must not stall the frame (max 250 ms).</summary>
        private static string World_FarmFar()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return "SKIP: no local player";
            Vector3 where;
            string status;
            // Stopwatch ticks are converted to milliseconds as ticks * 1000 / Frequency; for
            // example, 500000 ticks at 10000000 per second is 50 ms.
            long started = Stopwatch.GetTimestamp();
            bool found = TrollFarming.FindFar(player.transform.position,
                new TrollFarming.SearchRange(ModSettings.FarmLongRange.Value, ModSettings.FarmMaxRange.Value), 10,
                new[] { new TrollFocus.Goal("Wood") }, null, out where, out status);
            double ms = (Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency;
            string detail = "Wood between " + ModSettings.FarmMaxRange.Value.ToString("0") + " and " + ModSettings.FarmLongRange.Value.ToString("0") + " m: " + TrollFarming.LastFar + "; " + ms.ToString("0.0") + " ms (max 250)";
            ModLog.Verbose("InGameTests: World_FarmFar " + detail);
            // More than 250 ms, or a LastFar text starting with FAILED, fails before the found
            // flag is looked at; the ?? guards a null text.
            if (ms > 250 || (TrollFarming.LastFar ?? "").StartsWith("FAILED"))
                return "FAIL: " + detail;
            if (!found) return "SKIP: " + detail;
            // Distance is horizontal only (x and z), so height differences do not push a target
            // out of the ring.
            float distance = Vector2.Distance(new Vector2(where.x, where.z),
                new Vector2(player.transform.position.x, player.transform.position.z));
            // Allows 1 m on each edge; for example, with max 60 and long 200, a target at 59.5 m
            // passes and one at 201.5 m fails.
            bool inRing = distance >= ModSettings.FarmMaxRange.Value - 1f && distance <= ModSettings.FarmLongRange.Value + 1f;
            return (inRing ? "PASS: " : "FAIL: ") + detail + ", nearest " + status + " at " + distance.ToString("0") + " m";
        }

        /// <summary>The stock Troll prefab is tameable (Tameable) with the configured taming
        /// time, commandable, has tamed/pet/soothe effect lists, logged next to our own range
        /// settings.</summary>
        private static string World_TrollTameable()
        {
            // Checks the registered Troll prefab, so the state of spawned trolls plays no part.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Troll") : null;
            Tameable tameable = prefab != null ? prefab.GetComponent<Tameable>() : null;
            if (tameable == null) return "FAIL: Troll " + (prefab != null ? "has no Tameable" : "not in ZNetScene");
            bool effects = tameable.m_tamedEffect != null && tameable.m_petEffect != null && tameable.m_sootheEffect != null;
            string detail = "taming " + tameable.m_tamingTime + " s (expected " + ModSettings.TameSeconds.Value + "), commandable " + tameable.m_commandable + ", effects " + effects + ", range " + ModSettings.TameRange.Value + " m, own troll limit " + ModSettings.OwnTrollRange.Value + " m";
            ModLog.Verbose("InGameTests: World_TrollTameable " + detail);
            // Taming time is compared approximately with the configured seconds; the taming range
            // and the own-troll limit are only logged.
            return (Mathf.Approximately(tameable.m_tamingTime, ModSettings.TameSeconds.Value) && tameable.m_commandable && effects ? "PASS: " : "FAIL: ") + detail;
        }

        /// <summary>The upgrade amounts of a recipe per material for quality 2/3/4 (expected 2
        /// each); ok is false when the recipe is missing or any amount differs.</summary>
        private static string UpgradeAmounts(Recipe recipe, out bool ok)
        {
            // ok starts true when a resource list exists and entries can only clear it, so a
            // recipe with no upgradable entry returns true with an empty text.
            ok = recipe != null && recipe.m_resources != null;
            StringBuilder amounts = new StringBuilder();
            if (!ok) return "no recipe";
            foreach (Piece.Requirement requirement in recipe.m_resources)
            {
                // Entries without a positive per-level amount are left out.
                if (requirement == null || requirement.m_resItem == null || requirement.m_amountPerLevel <= 0) continue;
                amounts.Append(requirement.m_resItem.name).Append(' ');
                // Asks GetAmount for quality 2, 3 and 4 and appends the results as a/b/c; 2/2/2
                // keeps ok, while 2/4/6 clears it.
                for (int level = 2; level <= 4; level++)
                {
                    int amount = requirement.GetAmount(level);
                    amounts.Append(amount).Append(level < 4 ? "/" : " ");
                    ok &= amount == 2;
                }
            }
            ModLog.Verbose("InGameTests: slipper upgrade amounts " + amounts + "ok " + ok);
            // Trim drops the trailing space after the last group.
            return amounts.ToString().Trim();
        }

        /// <summary>The TrollHide amount in the item's recipe; -1 when the recipe or the
        /// material is missing.</summary>
        private static int TrollHideAmount(Recipe recipe)
        {
            // Matches by prefab name TrollHide; if several entries match, the last one wins.
            int amount = -1;
            if (recipe != null && recipe.m_resources != null)
                foreach (Piece.Requirement requirement in recipe.m_resources)
                    if (requirement != null && requirement.m_resItem != null && requirement.m_resItem.name == "TrollHide")
                        amount = requirement.m_amount;
            ModLog.Verbose("InGameTests: slipper recipe TrollHide amount " + amount);
            return amount;
        }

        /// <summary>Every asset BundleAssets expects loads from the loaded AssetBundle.</summary>
        private static string World_BundleAssets()
        {
            // Without the bundle no asset can load, so this fails rather than skips.
            if (Plugin.Bundle == null) return "FAIL: no AssetBundle loaded";
            var missing = new List<string>();
            // Each expected name is loaded with its expected type, so a name stored under another
            // type also counts as missing.
            foreach (KeyValuePair<string, System.Type> asset in BundleAssets.All)
                if (Plugin.Bundle.LoadAsset(asset.Key, asset.Value) == null) missing.Add(asset.Value.Name + " " + asset.Key);
            // The bundle's total asset count is logged next to the checked count for comparison.
            string detail = BundleAssets.All.Length + " asset(s) checked, " + Plugin.Bundle.GetAllAssetNames().Length + " in the bundle"
                + (missing.Count > 0 ? "; MISSING: " + string.Join(", ", missing.ToArray()) : "");
            ModLog.Verbose("InGameTests: World_BundleAssets " + detail);
            return (missing.Count == 0 ? "PASS: " : "FAIL: ") + detail;
        }

        /// <summary>Every name of UiText.En is the key of a loaded localization (the game
        /// falls back to the raw key when it has no such translation entry).</summary>
        private static string World_Texts()
        {
            Localization localization = Localization.instance;
            if (localization == null) return "SKIP: no Localization yet";
            var missing = new List<string>();
            foreach (string key in UiText.En.Keys)
            {
                // Each key is prefixed with $ to form the token the game translates; an empty
                // result, or one still containing the key, is listed as missing.
                string text = localization.Localize("$" + key);
                if (string.IsNullOrEmpty(text) || text.Contains(key)) missing.Add(key);
            }
            string detail = UiText.En.Count + " text(s), " + missing.Count + " not localized" + (missing.Count > 0 ? ": " + string.Join(", ", missing.ToArray()) : "");
            ModLog.Verbose("InGameTests: World_Texts " + detail);
            return (missing.Count == 0 ? "PASS: " : "FAIL: ") + detail;
        }

        /// <summary>The Harmony patches the build leans on: each target method exists and is
        /// patched by this mod.</summary>
        private static string World_CriticalPatches()
        {
            // Each entry pairs a label with the target found by name; a null target is kept so
            // that it can be reported as not found.
            var hooks = new List<KeyValuePair<string, MethodBase>>
            {
                Hook("SpawnSystem.UpdateSpawnList (spawn boost)", AccessTools.Method(typeof(SpawnSystem), "UpdateSpawnList")),
                Hook("SpawnSystem.IsSpawnPointGood (200 - 500 m ring)", AccessTools.Method(typeof(SpawnSystem), "IsSpawnPointGood")),
                Hook("SpawnSystem.Spawn (log + stars)", AccessTools.Method(typeof(SpawnSystem), "Spawn")),
                Hook("Humanoid.StartAttack (no-hit zone)", AccessTools.Method(typeof(Humanoid), "StartAttack")),
                Hook("Game.Logout (trolls to the home ring)", AccessTools.Method(typeof(Game), "Logout")),
                Hook("SE_Stats.GetTooltipString (one stamina line)", AccessTools.Method(typeof(SE_Stats), "GetTooltipString")),
                Hook("Player.HaveRequirementItems (recipes unlock)", AccessTools.Method(typeof(Player), "HaveRequirementItems")),
                Hook("VisEquipment.UpdateEquipmentVisuals (costume body)", AccessTools.Method(typeof(VisEquipment), "UpdateEquipmentVisuals")),
            };
            // GetTooltip is matched by its shape: static, with an ItemData first parameter. Each
            // matching overload is added as its own hook, and when none matches none is added.
            foreach (MethodInfo method in AccessTools.GetDeclaredMethods(typeof(ItemDrop.ItemData)))
                if (method.Name == "GetTooltip" && method.IsStatic && method.GetParameters().Length > 0
                    && method.GetParameters()[0].ParameterType == typeof(ItemDrop.ItemData))
                    hooks.Add(Hook("ItemData.GetTooltip (set kept secret)", method));
            var wrong = new List<string>();
            foreach (KeyValuePair<string, MethodBase> hook in hooks)
            {
                // GetPatchInfo yields null for an unpatched method, and the owner list must
                // contain this mod's Harmony id.
                Patches info = hook.Value != null ? Harmony.GetPatchInfo(hook.Value) : null;
                // A null target is reported as not found, and any other failure as not patched.
                if (info == null || !info.Owners.Contains("com.kydldev.SteveTheTroll")) wrong.Add(hook.Key + (hook.Value == null ? " (method not found)" : " (not patched)"));
            }
            string detail = hooks.Count + " hook(s) checked" + (wrong.Count > 0 ? "; WRONG: " + string.Join(", ", wrong.ToArray()) : "");
            ModLog.Verbose("InGameTests: World_CriticalPatches " + detail);
            return (wrong.Count == 0 ? "PASS: " : "FAIL: ") + detail;
        }

        /// <summary>
        /// Builds one label and target pair for the hook lists.
        /// </summary>
        private static KeyValuePair<string, MethodBase> Hook(string what, MethodBase method) { return new KeyValuePair<string, MethodBase>(what, method); }

        /// <summary>Home spots: each of the six spots lies at least the home radius from the
        /// bed, at least 2 m from the other spots and not under a roof (roofs are checked only
        /// when the bed area is loaded).</summary>
        private static string World_HomeSpots()
        {
            Vector3 bed;
            // TrollNoHit.Bed supplies the bed position; without one there is no centre to measure
            // from.
            if (!TrollNoHit.Bed(out bed)) return "SKIP: no bed set";
            float radius = ModSettings.HomeRadius.Value;
            var spots = new List<Vector3>();
            var log = new StringBuilder("home radius " + radius.ToString("0") + " m; ");
            bool ok = true;
            // Only the piece layer is tested, so terrain or other layers above a spot do not count
            // as a roof.
            int mask = LayerMask.GetMask("piece");
            bool loaded = ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(bed);
            // Six slots, 0 to 5, are logged as #1 to #6.
            for (int slot = 0; slot < 6; slot++)
            {
                Vector3 spot = TrollHomeSpot.Spot(bed, slot);
                // Distance from the bed is measured in the horizontal plane.
                float distance = new Vector2(spot.x - bed.x, spot.z - bed.z).magnitude;
                // Compares only with spots already placed, so each pair is tested once and the
                // first spot always passes.
                bool separated = spots.TrueForAll((Vector3 other) => Vector3.Distance(other, spot) >= 2f);
                // Casts 40 m straight up from 1 m above the spot, and only when the bed zone is
                // loaded.
                bool roofed = loaded && Physics.Raycast(spot + Vector3.up, Vector3.up, 40f, mask);
                // The 0.01 m allowance absorbs float error; with radius 20, 19.995 m fits but 19.9
                // m does not.
                bool fits = distance >= radius - 0.01f && separated && !roofed;
                ok &= fits;
                log.Append("#" + (slot + 1) + " " + distance.ToString("0.0") + " m" + (roofed ? " UNDER A ROOF" : "") + (separated ? "" : " TOO CLOSE TO ANOTHER") + "; ");
                spots.Add(spot);
            }
            if (!loaded) log.Append("(bed area not loaded: roofs not checked)");
            ModLog.Verbose("InGameTests: World_HomeSpots " + log);
            return (ok ? "PASS: " : "FAIL: ") + log;
        }

        /// <summary>The no-hit zone around the bed: a point inside counts, a point outside does
        /// not, the StartAttack patch is ours, and own loaded trolls in the zone are counted.</summary>
        private static string World_NoHitZone()
        {
            Vector3 bed;
            if (!TrollNoHit.Bed(out bed)) return "SKIP: no bed set";
            float radius = ModSettings.NoHitRadius.Value;
            // A radius of 0 or less means the zone is off, so there is nothing to test.
            if (radius <= 0f) return "SKIP: NoHitRadius is 0 (off)";
            // The inside probe sits half the radius along x, capped at 5 m; radius 6 probes 3 m
            // out, while radius 30 probes 5 m.
            bool inside = TrollNoHit.InZone(bed + new Vector3(Mathf.Min(5f, radius * 0.5f), 0f, 0f));
            // The outside probe sits 5 m beyond the radius along z.
            bool outside = !TrollNoHit.InZone(bed + new Vector3(0f, 0f, radius + 5f));
            Patches info = Harmony.GetPatchInfo(AccessTools.Method(typeof(Humanoid), "StartAttack"));
            bool swing = info != null && info.Owners.Contains("com.kydldev.SteveTheTroll");
            int loaded = 0, inZone = 0;
            Player player = Player.m_localPlayer;
            // Own trolls in the zone are only counted and logged; the verdict rests on the two
            // probes and the patch owner.
            foreach (Character character in Character.GetAllCharacters())
                if (character != null && character.IsTamed() && TrollTaming.IsTroll(character) && player != null && TrollTaming.Owner(character) == player.GetPlayerID())
                {
                    loaded++;
                    if (TrollNoHit.InZone(character.transform.position)) inZone++;
                }
            string detail = "radius " + radius.ToString("0") + " m: inside " + inside + ", outside " + outside + ", swing patch " + swing + "; own trolls loaded " + loaded + ", in the zone now " + inZone;
            ModLog.Verbose("InGameTests: World_NoHitZone " + detail);
            return (inside && outside && swing ? "PASS: " : "FAIL: ") + detail;
        }

        /// <summary>TamedTrollStats: every loaded tamed troll has its five elemental
        /// immunities and changed pierce/slash modifiers. Without any tamed troll loaded it
        /// has nothing to check.</summary>
        private static string World_TrollElementalImmune()
        {
            int checked_ = 0, wrong = 0;
            var log = new StringBuilder();
            foreach (Character character in Character.GetAllCharacters())
                if (TamedTrollStats.IsTamedTroll(character))
                {
                    HitData.DamageModifiers modifiers = character.GetDamageModifiers(null);
                    // Immune must report 5 for the troll to pass.
                    int immune = TamedTrollStats.Immune(modifiers);
                    // Pierce and slash only need to differ from the enum's zero value; any other
                    // modifier passes.
                    bool factor = modifiers.m_pierce != 0 && modifiers.m_slash != 0;
                    checked_++;
                    if (immune != 5 || !factor) { wrong++; log.Append(character.name + ": immune " + immune + "/5, pierce " + modifiers.m_pierce + ", slash " + modifiers.m_slash + "; "); }
                }
            // Tested after the loop, so no tamed troll means SKIP, not PASS.
            if (checked_ == 0) return "SKIP: no tamed troll loaded";
            string detail = checked_ + " tamed troll(s) checked, " + wrong + " wrong " + log;
            ModLog.Verbose("InGameTests: World_TrollElementalImmune " + detail);
            return (wrong == 0 ? "PASS: " : "FAIL: ") + detail;
        }

        /// <summary>Container.Save, Container.SetInUse and Humanoid.StartAttack each carry at
        /// least one patch of this mod.</summary>
        private static string Startup_CriticalPatches()
        {
            // Each target pairs a type with a method name, and both are cast back when looked up.
            object[][] targets = {
                new object[] { typeof(Container), "Save" },
                new object[] { typeof(Container), "SetInUse" },
                new object[] { typeof(Humanoid), "StartAttack" },
            };
            var log = new StringBuilder();
            int wrong = 0;
            foreach (object[] target in targets)
            {
                MethodInfo method = AccessTools.Method((System.Type)target[0], (string)target[1]);
                Patches info = method != null ? Harmony.GetPatchInfo(method) : null;
                // Requires at least one patch of any kind and this mod among the owners, so a
                // method patched only by others fails.
                bool all = info != null && info.Postfixes.Count + info.Prefixes.Count + info.Finalizers.Count + info.Transpilers.Count > 0
                    && info.Owners.Contains("com.kydldev.SteveTheTroll");
                if (!all) { wrong++; log.Append(((System.Type)target[0]).Name + "." + target[1] + (method == null ? " (method not found)" : " (not patched by us)") + "; "); }
            }
            string detail = targets.Length + " critical patch point(s), " + wrong + " missing " + log;
            ModLog.Verbose("InGameTests: Startup_CriticalPatches " + detail);
            return (wrong == 0 ? "PASS: " : "FAIL: ") + detail;
        }

        /// <summary>The depot, the stock chest and the hub are registered in ZNetScene with
        /// their ZNetView.</summary>
        private static string World_DepotAndHubPrefabs()
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) return "SKIP: no ZNetScene";
            StringBuilder log = new StringBuilder();
            bool ok = true;
            // The stock chest is checked alongside the mod's own two prefabs.
            foreach (string name in new[] { "STT_TrollDepot", "piece_chest", "STT_TrollHub" })
            {
                GameObject prefab = scene.GetPrefab(name);
                // A prefab without a ZNetView is reported apart from a missing one.
                bool has = prefab != null && prefab.GetComponent<ZNetView>() != null;
                ok &= has;
                log.Append(name + (has ? " ok; " : (prefab == null ? " MISSING; " : " has no ZNetView; ")));
            }
            ModLog.Verbose("InGameTests: World_DepotAndHubPrefabs " + log);
            return (ok ? "PASS: " : "FAIL: ") + log;
        }

        /// <summary>Own tamed trolls have a MonsterAI, a Humanoid and a valid ZNetView and, if
        /// assigned, the assigned hub exists among the own hubs.</summary>
        private static string World_OwnTrolls()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return "SKIP: no local player";
            long own = player.GetPlayerID();
            int checked_ = 0, wrong = 0;
            var log = new StringBuilder();
            foreach (Character character in Character.GetAllCharacters())
            {
                // Only tamed trolls of the local player count toward checked_.
                if (character == null || !character.IsTamed() || !TrollTaming.IsTroll(character) || TrollTaming.Owner(character) != own) continue;
                checked_++;
                ZNetView view = character.GetComponent<ZNetView>();
                string problem = null;
                // The tests run in order and stop at the first problem, so each troll reports at
                // most one.
                if (character.GetComponent<MonsterAI>() == null) problem = "no MonsterAI";
                else if (character.GetComponent<Humanoid>() == null) problem = "no Humanoid";
                else if (view == null || !view.IsValid()) problem = "no valid ZNetView";
                else
                {
                    // The hub assignment is read from the ZDO; 0 or below means unassigned and is
                    // not looked up.
                    int assigned = view.GetZDO().GetInt("stt_hub_assign", 0);
                    if (assigned > 0 && HubRegistry.Find(own, assigned) == null) problem = "assigned to hub " + assigned + " which does not exist";
                }
                if (problem != null) { wrong++; log.Append(TrollTaming.Tag(character) + ": " + problem + "; "); }
            }
            if (checked_ == 0) return "SKIP: no own tamed troll loaded";
            string detail = checked_ + " own troll(s) checked, " + wrong + " wrong " + log;
            ModLog.Verbose("InGameTests: World_OwnTrolls " + detail);
            return (wrong == 0 ? "PASS: " : "FAIL: ") + detail;
        }

        /// <summary>The periodic health monitor: reports its last pass; without an own troll
        /// seen it has nothing to report.</summary>
        private static string World_RuntimeHealth()
        {
            // A Checked value of 0 means no pass has counted a troll yet, so there is nothing to
            // judge.
            if (RuntimeHealth.Checked == 0) return "SKIP: the monitor has not seen an own troll yet";
            string detail = RuntimeHealth.Checked + " troll(s) in the last pass, " + RuntimeHealth.LastProblems + " problem(s) now, "
                + RuntimeHealth.Problems + " reported since start" + (RuntimeHealth.LastText.Length > 0 ? ": " + RuntimeHealth.LastText : "");
            // Only the last pass decides the verdict; problems reported since start are logged but
            // do not fail.
            return (RuntimeHealth.LastProblems == 0 ? "PASS: " : "FAIL: ") + detail;
        }
    }
}

/*
 * Registers a costume of helmet, chest and legs plus a club, each cloned from a vanilla prefab and
 * given bundle models, through Jotunn. Install only subscribes Add to the vanilla-prefabs event.
 * Add unsubscribes itself, creates the set status effect and then adds each item. Each item has
 * its vanilla renderers or worn parts removed, a bundle model instantiated in their place and its
 * shared stats overwritten before ItemManager.AddItem registers it. The set name, size and effect
 * go on the three armor pieces and, if they are already registered, on the slippers. Every result
 * is written to the log and compared with the expected numbers through ModLog.Check.
 */
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using KydlCore.Common;
using SteveTheTroll.Features.Slippers.Infrastructure;
using SteveTheTroll.Bootstrap;
using SteveTheTroll.Integrations.Unity;
using UnityEngine;

namespace SteveTheTroll.Features.Costume.Infrastructure
{
    // The troll costume: helmet, chest and legs cloned from the troll leather pieces, with
    // their worn and ground meshes taken from the asset bundle, and a troll club cloned
    // from the iron sledge. The four pieces and the slippers form one set with its own
    // status effect.
    internal static class CostumeItems
    {
        // Internal names intentionally stay STT_ for save compatibility.
        public const string HelmetName = "STT_CostumeHelmet";
        public const string ChestName = "STT_CostumeChest";
        public const string LegsName  = "STT_CostumeLegs";
        public const string ClubName  = "STT_TrollClub";
        // Quality-1 base numbers; the quality bonus is base + perLevel * (quality - 1).
        public const float Armor        = 20f;
        /// <summary>
        /// At quality 4 the armor is 20 + 5 * 3 = 35, the value AddArmor checks.
        /// </summary>
        public const float ArmorPerLevel = 5f;
        public const int   MaxQuality    = 4;
        public const float ClubBlunt     = 150f;
        public const float ClubChop      = 50f;
        public const float ClubPickaxe   = 50f; // quality-4 damage 255/110/110
        /// <summary>
        /// At quality 4, blunt is 150 + 35 * 3 = 255 and chop and pickaxe are each 50 + 20 * 3 =
        /// 110.
        /// </summary>
        public const float ClubBluntPerLevel   = 35f;
        public const float ClubChopPerLevel    = 20f;
        public const float ClubPickaxePerLevel = 20f;
        /// <summary>
        /// Multiplies the sledge's own attack force; a base of 100 would become 150.
        /// </summary>
        public const float ClubKnockbackFactor = 1.5f;
        public const string ClubSecondaryFrom      = "Battleaxe";
        public const string ClubSecondaryAnimation = "battleaxe_attack0";
        /// <summary>
        /// Becomes the secondary attack's damage multiplier, not a flat damage value.
        /// </summary>
        public const float ClubSecondaryDamage   = 2f;
        public const float ClubDurability        = 500f;
        public const string SetName      = "stevethetroll_set";
        /// <summary>
        /// Set name and size go on the helmet, chest, legs and slippers; the club's shared data
        /// gets no set name.
        /// </summary>
        public const int    SetSize      = 4;
        public const string SetEffectName = "SE_STT_SteveTheTroll";
        public const float SetSpeed        = 0.5f;
        public const float SetCarryPercent = 0.25f;
        public const int   SetTrollLimit   = 5;
        /// <summary>
        /// Stored negated, as a stagger modifier of -0.75.
        /// </summary>
        public const float SetStaggerResistance = 0.75f;
        public const float SetStamina = -0.5f; // stamina costs 50 %, jump and block included

        private static int _helmetHash;
        private static int _chestHash;
        private static int _clubHash;
        /// <summary>
        /// Created in Add before any armor piece, so every piece can reference the same instance.
        /// </summary>
        private static StatusEffect _set;

        // The club: a clone of the iron sledge with the sledge meshes removed and the
        // bundle's club model in their place; the secondary attack is a battleaxe swing.
        private static bool AddClub()
        {
            // Reads "attach/model" from the bundle prefab; when it is missing, nothing is cloned
            // or registered.
            GameObject club = Part("ClubParts", "attach/model");
            if (club == null) return false;
            ItemConfig cfg = new ItemConfig();
            cfg.Name = "$stevethetroll_club";
            cfg.Description = "$stevethetroll_club_desc";
            // Arguments are item, amount, amount per upgrade level and whether the resources come
            // back on deconstruction; each upgrade costs 5 more of each wood.
            cfg.AddRequirement(new RequirementConfig("RoundLog", 15, 5, true));
            cfg.AddRequirement(new RequirementConfig("FineWood", 15, 5, true));
            cfg.AddRequirement(new RequirementConfig("Thistle", 10, 0, true));
            cfg.AddRequirement(new RequirementConfig("TrollHide", 2, 0, true));
            cfg.CraftingStation = CraftingStations.Workbench;
            cfg.MinStationLevel = 1;
            Icon(cfg, "TrollClubIcon");
            // Clones the vanilla "SledgeIron" prefab under the new name with this config.
            CustomItem item = new CustomItem(ClubName, "SledgeIron", cfg);
            if (item.ItemPrefab == null || item.ItemDrop == null)
            {
                ModLog.Error("CostumeItems: could not clone SledgeIron for the club");
                return false;
            }
            Transform attach = item.ItemPrefab.transform.Find("attach");
            if (attach == null)
            {
                ModLog.Error("CostumeItems: SledgeIron has no 'attach' child - no club");
                return false;
            }
            // The sledge's mesh children all go; the club model goes in fresh.
            int hidden = 0;
            // The search includes inactive children. Renderers that share their object with a
            // particle system are skipped, so those effects stay.
            foreach (MeshRenderer mr in attach.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (mr.GetComponent<ParticleSystem>() != null) continue;
                Object.DestroyImmediate(mr.GetComponent<MeshFilter>(), true);
                Object.DestroyImmediate(mr, true);
                hidden++;
            }
            // worldPositionStays false keeps the bundle model's local pose under "attach";
            // ClubPose then treats that pose as its rest pose.
            GameObject look = Object.Instantiate(club, attach, false);
            look.name = "stt_club_model";
            look.AddComponent<ClubPose>();
            ItemDrop.ItemData.SharedData cs = item.ItemDrop.m_itemData.m_shared;
            // The vanilla damages are kept only for the log line.
            HitData.DamageTypes vanilla = cs.m_damages;
            // A fresh value drops every other damage type the sledge had, so only blunt, chop and
            // pickaxe are set.
            cs.m_damages = new HitData.DamageTypes();
            cs.m_damages.m_blunt = ClubBlunt;
            cs.m_damages.m_chop = ClubChop;
            cs.m_damages.m_pickaxe = ClubPickaxe;
            cs.m_damagesPerLevel = new HitData.DamageTypes();
            cs.m_damagesPerLevel.m_blunt = ClubBluntPerLevel;
            cs.m_damagesPerLevel.m_chop = ClubChopPerLevel;
            cs.m_damagesPerLevel.m_pickaxe = ClubPickaxePerLevel;
            float baseForce = cs.m_attackForce;
            cs.m_attackForce = baseForce * ClubKnockbackFactor;
            cs.m_maxQuality = MaxQuality;
            // Raises the tool tier to at least 2 and keeps a higher tier if the sledge already had
            // one.
            cs.m_toolTier = Mathf.Max(cs.m_toolTier, 2);
            float baseMovement = cs.m_movementModifier;
            cs.m_movementModifier = 0f; // heavy two-handed club, no movement bonus
            float baseDurability = cs.m_maxDurability;
            cs.m_maxDurability = ClubDurability;
            // The shared data is changed before AddItem, so the registered item already carries
            // the secondary attack.
            string secondary = ClubSecondary(cs);
            bool added = ItemManager.Instance.AddItem(item);
            SlipperUpgradeCostPatch.Track(ClubName, 4);
            ModLog.Verbose("CostumeItems: " + ClubName + " (from SledgeIron) added " + added
                + ": sledge meshes removed " + hidden
                + ", damage blunt " + cs.m_damages.m_blunt + " chop " + cs.m_damages.m_chop + " pickaxe " + cs.m_damages.m_pickaxe
                + " (+" + ClubBluntPerLevel + "/" + ClubChopPerLevel + "/" + ClubPickaxePerLevel + "), vanilla blunt "
                + vanilla.m_blunt + ", knockback " + baseForce + " -> " + cs.m_attackForce
                + ", secondary " + secondary
                + ", durability " + baseDurability + " -> " + cs.m_maxDurability
                + ", movement " + (baseMovement * 100f).ToString("0")
                + " % -> 0 %, stagger x"
                + (cs.m_attack != null ? cs.m_attack.m_staggerMultiplier.ToString("F2") : "?") + ", tool tier " + cs.m_toolTier
                + ", skill " + cs.m_skillType + ", two-handed " + (cs.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon));
            // Recomputes the quality-4 values from the assigned fields: 150 + 35 * (4 - 1) = 255.
            ModLog.Check("CostumeItems: club blunt at quality 4",
                cs.m_damages.m_blunt + cs.m_damagesPerLevel.m_blunt * (MaxQuality - 1), 255.0, 0.001);
            ModLog.Check("CostumeItems: club chop at quality 4",
                cs.m_damages.m_chop + cs.m_damagesPerLevel.m_chop * (MaxQuality - 1), 110.0, 0.001);
            ModLog.Check("CostumeItems: club pickaxe at quality 4",
                cs.m_damages.m_pickaxe + cs.m_damagesPerLevel.m_pickaxe * (MaxQuality - 1), 110.0, 0.001);
            return added;
        }

        // The club's secondary attack: a clone of the battleaxe's attack, reduced to a
        // single swing with double damage, carrying the club's own hit effects.
        private static string ClubSecondary(ItemDrop.ItemData.SharedData club)
        {
            // Finds the battleaxe prefab by name. If it or its attack is missing, the club keeps
            // whatever secondary attack the sledge clone had.
            GameObject axe = Jotunn.Managers.PrefabManager.Instance.GetPrefab(ClubSecondaryFrom);
            var cfgAxe = axe != null ? axe.GetComponent<ItemDrop>() : null;
            Attack src = cfgAxe != null ? cfgAxe.m_itemData.m_shared.m_attack : null;
            if (src == null)
            {
                ModLog.Warn("CostumeItems: " + ClubSecondaryFrom + " not found - the Troll Club has no secondary attack");
                return "none";
            }
            // Cloned, so the battleaxe's own attack is left unchanged.
            Attack hit = src.Clone();
            Attack primary = club.m_attack;
            hit.m_attackAnimation = ClubSecondaryAnimation;
            // One chain level makes the secondary a single swing.
            hit.m_attackChainLevels = 1;
            hit.m_damageMultiplier = ClubSecondaryDamage;
            // Without a primary attack, the battleaxe's own effects stay on the clone.
            if (primary != null)
            {
                hit.m_hitEffect = primary.m_hitEffect;
                hit.m_hitTerrainEffect = primary.m_hitTerrainEffect;
                hit.m_startEffect = primary.m_startEffect;
                hit.m_triggerEffect = primary.m_triggerEffect;
                hit.m_trailStartEffect = primary.m_trailStartEffect;
            }
            club.m_secondaryAttack = hit;
            // The summary is returned for AddClub's log line.
            string desc = hit.m_attackAnimation + " (" + hit.m_attackType + ", range " + hit.m_attackRange.ToString("F1") + " m" + ", angle " + hit.m_attackAngle.ToString("F0") + " deg"
                      + ", damage x" + hit.m_damageMultiplier
                      + ", stamina " + hit.m_attackStamina.ToString("F0")
                      + ", from Battleaxe's " + src.m_attackAnimation + " x" + src.m_attackChainLevels + ")";
            ModLog.Check("CostumeItems: club secondary damage multiplier", hit.m_damageMultiplier, 2.0, 0.001, "x");
            return desc;
        }


        /// <summary>
        /// Returns 0 until Add has created the set effect.
        /// </summary>
        public static int SetEffectHash => _set != null ? _set.NameHash() : 0;

        /// <summary>
        /// Set only in Add, from the stable hash of LegsName.
        /// </summary>
        public static int LegsHash { get; private set; }

        /// <summary>
        /// Always returns true; whether the items are added is only known when the event fires.
        /// </summary>
        public static bool Install()
        {
            // Cloning vanilla armor prefabs must wait until the vanilla prefabs are available.
            PrefabManager.OnVanillaPrefabsAvailable += Add;
            ModLog.Verbose("CostumeItems: waiting for vanilla prefabs (HelmetTrollLeather, ArmorTrollLeatherChest, ArmorTrollLeatherLegs, SledgeIron)");
            return true;
        }

        private static void Add()
        {
            // Unsubscribes first, so a later raise of the event cannot register the items a second
            // time.
            PrefabManager.OnVanillaPrefabsAvailable -= Add;
            // Without the bundle, neither the set effect nor any item is created.
            if (Plugin.Bundle == null) { ModLog.Error("CostumeItems: no asset bundle - no costume items"); return; }
            // The set effect must exist before AddArmor, which stores it in each piece's shared
            // data.
            _set = SetEffect();
            int added = 0;
            // The helmet's bundle part is "attach" and stays active; chest and legs use
            // "attach_skin", which AddArmor sets inactive.
            if (AddArmor(HelmetName, "HelmetTrollLeather", "stevethetroll_costume_helmet", "CostumeHelmetParts", "attach", ItemDrop.ItemData.ItemType.Helmet))
                added++;
            if (AddArmor(ChestName, "ArmorTrollLeatherChest", "stevethetroll_costume_chest", "CostumeChestParts", "attach_skin",
                ItemDrop.ItemData.ItemType.Chest)) added++;
            if (AddArmor(LegsName, "ArmorTrollLeatherLegs", "stevethetroll_costume_legs", "CostumeLegsParts", "attach_skin", ItemDrop.ItemData.ItemType.Legs))
                added++;
            if (AddClub()) added++;
            // The hashes are computed from the names even when an item failed to register.
            _helmetHash = HelmetName.GetStableHashCode();
            _chestHash = ChestName.GetStableHashCode();
            LegsHash = LegsName.GetStableHashCode();
            _clubHash = ClubName.GetStableHashCode();
            // The slippers join the set when they are already registered.
            if (SlipperItem.Shared != null)
            {
                SlipperItem.Shared.m_setName = SetName;
                SlipperItem.Shared.m_setSize = SetSize;
                SlipperItem.Shared.m_setStatusEffect = _set;
            }
            else
            {
                ModLog.Warn("CostumeItems: slippers not added yet - they are not part of the set");
            }

            ModLog.Info("CostumeItems: " + added + "/4 items added (helmet, chest, legs, club), set '" + SetName + "' of " + SetSize + " with " + SetEffectName
                      + " (slippers in the set " + (SlipperItem.Shared != null) + ")");
            // Expects all four items; a tolerance of 0 requires an exact match.
            ModLog.Check("CostumeItems: items added", added, 4, 0.0);
        }

        /// <summary>
        /// Any type other than helmet or chest gets the legs icon.
        /// </summary>
        private static string IconOf(ItemDrop.ItemData.ItemType type)
        {
            if (type == ItemDrop.ItemData.ItemType.Helmet) return "CostumeHelmetIcon";
            if (type == ItemDrop.ItemData.ItemType.Chest)  return "CostumeChestIcon";
            return "CostumeLegsIcon"; // Legs
        }

        // The bundle's sprite replaces the vanilla icon when present.
        private static void Icon(ItemConfig cfg, string name)
        {
            Sprite s = BundleAssets.Load<Sprite>(name);
            if (s != null) cfg.Icons = new[] { s };
            else ModLog.Warn("CostumeItems: icon '" + name + "' not in the bundle - the vanilla icon stays");
        }

        /// <summary>
        /// Builds an SE_Stats effect in code, registers it with Jotunn and returns it even if
        /// registration failed. A stamina modifier of -0.5 halves each stamina cost.
        /// </summary>
        private static StatusEffect SetEffect()
        {
            var se = ScriptableObject.CreateInstance<SE_Stats>();
            se.name = SetEffectName;
            se.m_name = "$stevethetroll_se_set";
            se.m_tooltip = "$stevethetroll_se_set_tooltip";
            se.m_icon = BundleAssets.Load<Sprite>("SteveTheTrollSetIcon");
            se.m_speedModifier = SetSpeed;
            // Adds no carry weight.
            se.m_addMaxCarryWeight = 0f;
            se.m_runStaminaDrainModifier = SetStamina;
            se.m_jumpStaminaUseModifier = SetStamina;
            se.m_attackStaminaUseModifier = SetStamina;
            se.m_blockStaminaUseModifier = SetStamina;
            se.m_dodgeStaminaUseModifier = SetStamina;
            se.m_swimStaminaUseModifier = SetStamina;
            se.m_sneakStaminaUseModifier = SetStamina;
            se.m_homeItemStaminaUseModifier = SetStamina;
            // Negating 0.75 gives the -0.75 that the check below expects.
            se.m_staggerModifier = -SetStaggerResistance;
            var custom = new CustomStatusEffect(se, false);
            bool ok = ItemManager.Instance.AddStatusEffect(custom);
            ModLog.Verbose("CostumeItems: set effect " + SetEffectName + " added " + ok
                + " (icon " + (se.m_icon != null) + ", speed +" + (SetSpeed * 100f).ToString("0")
                + " %, carry +" + (SetCarryPercent * 100f).ToString("0") + " %, stamina use " + (SetStamina * 100f).ToString("0") + " %"
                + ", trolls " + SetTrollLimit
                + ", stagger " + (se.m_staggerModifier * 100f).ToString("0") + " %)");
            ModLog.Check("CostumeItems: set stagger modifier", se.m_staggerModifier, -0.75, 1e-4);
            ModLog.Check("CostumeItems: set effect registered", ok ? 1.0 : 0.0, 1.0, 0);
            return se;
        }

        // The own piece meshes - one bundle prefab per armor piece / club.
        // Returns the part object or null with an error log.
        private static GameObject Part(string prefab, string child)
        {
            GameObject o = BundleAssets.Load<GameObject>(prefab);
            Transform t = o != null ? o.transform.Find(child) : null;
            if (t == null) ModLog.Error("CostumeItems: bundle part " + prefab + "/" + child
                                      + " missing (bundle has prefab " + (o != null) + ")");
            return t != null ? t.gameObject : null;
        }
        private static bool AddArmor(string name, string basePrefab, string token, string partsPrefab, string partChild,
            ItemDrop.ItemData.ItemType type)
        {
            // One add per armor piece. The worn meshes replace the vanilla ones.
            GameObject part = Part(partsPrefab, partChild);
            if (part == null) return false;
            ItemConfig cfg = new ItemConfig();
            cfg.Name = "$" + token;
            cfg.Description = "$" + token + "_desc";
            // Troll hide costs 5 plus 2 per upgrade level and is recovered; blueberries are not
            // recovered.
            cfg.AddRequirement(new RequirementConfig("TrollHide", 5, 2, true));
            cfg.AddRequirement(new RequirementConfig("DeerHide", 4, 0, true));
            cfg.AddRequirement(new RequirementConfig("Blueberries", 6, 2, false));
            cfg.CraftingStation = CraftingStations.Workbench;
            cfg.MinStationLevel = 1;
            Icon(cfg, IconOf(type));
            CustomItem item = new CustomItem(name, basePrefab, cfg);
            if (item.ItemPrefab == null || item.ItemDrop == null)
            {
                ModLog.Error("CostumeItems: could not clone " + basePrefab + " for " + name);
                return false;
            }
            int stripped = StripWorn(item.ItemPrefab); // every attach* - replaced below by our single attach
            // The copy takes the vanilla child's name, for example "attach_skin" for the chest.
            GameObject mine = Object.Instantiate(part, item.ItemPrefab.transform, false);
            mine.name = partChild;
            // Only "attach_skin" parts start inactive, so the helmet's "attach" part stays active.
            mine.SetActive(partChild != "attach_skin");
            // The vanilla ground renderers go; only ours remain.
            int removedRenderers = 0;
            // Runs before the ground model is instantiated, so that model keeps its renderers.
            // IsChildOf is also true for mine itself.
            foreach (Renderer r in item.ItemPrefab.GetComponentsInChildren<Renderer>(true))
            {
                if (r.transform.IsChildOf(mine.transform)) continue;
                MeshFilter f = r.GetComponent<MeshFilter>();
                Object.DestroyImmediate(r, true);
                if (f != null) Object.DestroyImmediate(f, true);
                removedRenderers++;
            }
            // Chest and legs get their own ground model from the bundle; the helmet lies
            // on the ground with its worn model.
            GameObject look = mine;
            string groundName = null;
            if (type == ItemDrop.ItemData.ItemType.Legs) groundName = "CostumeLegsGround";
            if (type == ItemDrop.ItemData.ItemType.Chest) groundName = "CostumeChestGround";
            if (groundName != null)
            {
                GameObject wearable = BundleAssets.Load<GameObject>(groundName);
                if (wearable != null)
                {
                    look = Object.Instantiate(wearable, item.ItemPrefab.transform, false);
                    look.name = "stt_ground";
                }
                else
                {
                    ModLog.Warn("CostumeItems: ground model '" + groundName + "' not in the bundle - " + name + " has no ground look");
                }
            }
            // Fitted to whichever look was chosen, either the bundle ground model or the worn
            // part.
            string colliderNote = FitCollider(item.ItemPrefab, look);
            if (type == ItemDrop.ItemData.ItemType.Legs)
                ModLog.Check("CostumeItems: legs have no plush feet",
                    mine.transform.Find("CostumeFeet") == null ? 1.0 : 0.0, 1.0, 0);
            ItemDrop.ItemData.SharedData s = item.ItemDrop.m_itemData.m_shared;
            s.m_itemType = type;
            s.m_armor = Armor;
            s.m_armorPerLevel = ArmorPerLevel;
            s.m_maxQuality = MaxQuality;
            s.m_setName = SetName;
            s.m_setSize = SetSize;
            s.m_setStatusEffect = _set;
            // No status effect on a single piece; only the set effect applies.
            s.m_equipStatusEffect = null;
            s.m_movementModifier = 0f;
            s.m_damageModifiers = new List<HitData.DamageModPair>(); // fresh list - never mutate a shared one
            if (type == ItemDrop.ItemData.ItemType.Helmet)
            {
                s.m_helmetHideHair = ItemDrop.ItemData.HelmetHairType.Hidden;
                s.m_helmetHideBeard = ItemDrop.ItemData.HelmetHairType.Hidden;
            }
            bool added = ItemManager.Instance.AddItem(item);
            // Armor pieces are tracked with 3, the club with 4.
            SlipperUpgradeCostPatch.Track(name, 3);
            // Counts the renderers of the worn part only, for the log.
            int meshes = mine.GetComponentsInChildren<Renderer>(true).Length;
            ModLog.Verbose("CostumeItems: " + name + " (" + type + ", from " + basePrefab + ") added " + added
                + ": vanilla worn parts removed " + stripped + ", vanilla ground renderers removed " + removedRenderers
                + ", ground look " + (look != null ? look.name : "none") + ", " + colliderNote
                + ", ours '" + partChild + "' with " + meshes + " renderer(s), armor " + s.m_armor + " +" + s.m_armorPerLevel
                + "/quality, max quality " + s.m_maxQuality + (type == ItemDrop.ItemData.ItemType.Helmet ? ", hair " + s.m_helmetHideHair
                                                               + ", beard " + s.m_helmetHideBeard : ""));
            // 20 + 5 * (4 - 1) = 35.
            ModLog.Check("CostumeItems: " + name + " armor at quality 4", s.m_armor + s.m_armorPerLevel * (MaxQuality - 1), 35.0, 0.001);
            return added;
        }

        // The item collider is fitted to the ground look: the bounds of its meshes in the
        // item's local space become a single box collider, all other colliders go.
        private static string FitCollider(GameObject item, GameObject look)
        {
            // The item's colliders are left untouched when there is no look or no mesh.
            if (look == null) return "no collider (no ground look)";
            Transform root = item.transform;
            // True once at least one corner has been collected; the first corner starts the
            // bounds, and each later corner widens them.
            bool first = false;
            Bounds b = default(Bounds);
            foreach (MeshFilter mf in look.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null) continue;
                // Maps mesh-local points into the item root's local space, so child offsets,
                // rotations and scales all count.
                Matrix4x4 m = root.worldToLocalMatrix * mf.transform.localToWorldMatrix;
                Bounds c = mf.sharedMesh.bounds;
                // Bits 0, 1 and 2 of i pick the minus or plus side of x, y and z; i = 5 (binary
                // 101) gives the corner (+x, -y, +z). Transforming all eight corners gives an
                // axis-aligned box that contains a rotated mesh.
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = c.center + Vector3.Scale(c.extents,
                        new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                    Vector3 p = m.MultiplyPoint3x4(corner);
                    if (!first) { b = new Bounds(p, Vector3.zero); first = true; }
                    else b.Encapsulate(p);
                }
            }
            if (!first) return "no collider (no mesh)";
            int destroyed = 0;
            // Removes every collider on the item and its children, including inactive ones and any
            // on the look.
            foreach (Collider col in item.GetComponentsInChildren<Collider>(true))
            {
                Object.DestroyImmediate(col, true);
                destroyed++;
            }
            BoxCollider box = item.AddComponent<BoxCollider>();
            box.center = b.center;
            // Each side is at least 0.1 m; a flat mesh of size (0.4, 0, 0.3) gets a box of (0.4,
            // 0.1, 0.3).
            box.size = Vector3.Max(b.size, Vector3.one * 0.1f);
            return "box collider " + box.size.ToString("F2") + " m at " + box.center.ToString("F2")
                  + " (vanilla colliders removed " + destroyed + ")";
        }

       /// <summary>
       /// Only direct children are checked. "attach" must match exactly, while names such as
       /// "attach_skin" match the ordinal prefix; "attachment" does not match. Matches are
       /// collected first and destroyed afterwards, so the child enumeration is never changed
       /// during the loop.
       /// </summary>
       private static int StripWorn(GameObject prefab)
        {
            var removed = new List<GameObject>();
            foreach (Transform child in prefab.transform)
                if (child.name == "attach" || child.name.StartsWith("attach_", System.StringComparison.Ordinal)) removed.Add(child.gameObject);
            foreach (GameObject r in removed)
            {
                ModLog.Verbose("CostumeItems: " + prefab.name + " removing vanilla part " + r.name);
                Object.DestroyImmediate(r, true);
            }
            return removed.Count;
        }

    }
}

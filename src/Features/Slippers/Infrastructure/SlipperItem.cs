/*
 * Builds the Troll Slippers item once Jotunn reports the vanilla prefabs are available. The
 * strength belt prefab is cloned, its attach_* parts are stripped, and a worn skin and a ground
 * model are grafted on. Its shared data then becomes a utility item with armor, a quality cap,
 * frost resistance and a frost status effect. Install only subscribes; Add runs on the event and
 * unsubscribes itself. Shared and Hash are filled at the end of Add, and Hash stays 0 when cloning
 * fails.
 */
using System;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using KydlCore.Common;
using SteveTheTroll.Bootstrap;
using SteveTheTroll.Integrations.Unity;
using UnityEngine;

namespace SteveTheTroll.Features.Slippers.Infrastructure
{
    /// <summary>The Slippers item: a clone of the strength belt with its own
    /// recipe, armor, frost resistance and worn look.</summary>
    internal static class SlipperItem
    {
        public const string PrefabName = "STT_TrollSlippers";
        /// <summary>
        /// This is the item's display name token, and SlipperStatsPatch.IsSlippers recognizes the
        /// item by comparing its shared name with it.
        /// </summary>
        public const string TokenName  = "$stevethetroll_slippers";

        private const string BasePrefab   = "BeltStrength";
        private const string IconName     = "SlipperIcon";
        public  const float BaseArmor     = 5f;
        public  const float ArmorPerLevel = 1f;
        public  const int   MaxQuality    = 4;
        public  const int   TrollHideCost = 5;
        /// <summary>
        /// Must match the three AddRequirement calls in Add, because SlipperUpgradeCostPatch starts
        /// its expected requirement count from it.
        /// </summary>
        public  const int   RequirementCount = 3;
        /// <summary>
        /// Per-level amount for TrollHide and Blueberries; through UpgradeCost, qualities 2, 3 and
        /// 4 each cost 2 TrollHide and 2 Blueberries.
        /// </summary>
        public  const int   UpgradeCostPerItem = 2;
        public  const string FrostEffectName = "SE_STT_SlipperFrost";

        /// <summary>The item's shared data, set once the item is added.</summary>
        internal static ItemDrop.ItemData.SharedData Shared;
        /// <summary>The prefab's stable hash for the worn check; 0 until the item
        /// is added.</summary>
        public static int Hash { get; private set; }

        /// <summary>
        /// Returns true as soon as the handler is subscribed; the item only exists after the event
        /// fires and Add runs.
        /// </summary>
        public static bool Install()
        {
            PrefabManager.OnVanillaPrefabsAvailable += Add;
            ModLog.Verbose($"SlipperItem: waiting for vanilla prefabs to clone {BasePrefab} as {PrefabName}");
            return true;
        }

        private static void Add()
        {
            // Unsubscribing first means a later raise of the event cannot clone and add the item a
            // second time.
            PrefabManager.OnVanillaPrefabsAvailable -= Add;

            var config = new ItemConfig
            {
                Name           = TokenName,
                Description    = "$stevethetroll_slippers_desc",
                CraftingStation = CraftingStations.Workbench,
                MinStationLevel = 1
            };
            // Quality 1 costs 5 TrollHide, returned on deconstruction, and each upgrade costs 2.
            config.AddRequirement(new RequirementConfig("TrollHide", TrollHideCost, amountPerLevel: UpgradeCostPerItem, recover: true));
            // Positional form: 4 DeerHide, 0 per level, recovered, so UpgradeCost gives it 0 for
            // upgrades unless it is flagged as an upgrader resource.
            config.AddRequirement(new RequirementConfig("DeerHide", 4, 0, true));
            config.AddRequirement(new RequirementConfig("Blueberries", 6, amountPerLevel: UpgradeCostPerItem, recover: false));
            ModLog.Verbose($"SlipperItem: recipe TrollHide x{config.Requirements[0].Amount} ({config.Requirements[0].AmountPerLevel} per upgrade, every quality), DeerHide x4, Blueberries x6 ({config.Requirements[2].AmountPerLevel} per upgrade), workbench level {config.MinStationLevel}");
            // Compares against the literal 5, so changing TrollHideCost alone makes this check
            // report a mismatch.
            ModLog.Check("SlipperItem: recipe TrollHide", config.Requirements[0].Amount, 5);
            Sprite iconSprite = BundleAssets.Load<Sprite>(IconName);
            if (iconSprite != null)
            {
                config.Icons = new[] { iconSprite };
            }
            else
            {
                // a null icon silently falls back to the BeltStrength one - worth a line
                ModLog.Warn($"SlipperItem: icon '{IconName}' not in the bundle (bundle loaded {Plugin.Bundle != null}) - the belt icon stays");
            }

            // clone the belt: utility-slot equipping and its model come along
            var slippers = new CustomItem(PrefabName, BasePrefab, config);
            // On failure nothing is added and Hash stays 0, so SlipperVisualPatch returns early
            // and never attaches a wearer marker.
            if (slippers.ItemPrefab == null || slippers.ItemDrop == null)
            {
                ModLog.Error($"SlipperItem: could not clone {BasePrefab} - no slipper item");
                return;
            }
            // Strip must run before AddSkin, because the grafted child is also named attach_skin
            // and a later Strip would remove it.
            int removed = Strip(slippers.ItemPrefab);
            bool grafted = AddSkin(slippers.ItemPrefab);
            bool legsAdded = SlipperDropModel.Build(slippers.ItemPrefab);
            ItemDrop.ItemData.SharedData s = slippers.ItemDrop.m_itemData.m_shared;
            s.m_itemType = ItemDrop.ItemData.ItemType.Utility;
            s.m_armor = BaseArmor;
            s.m_armorPerLevel = ArmorPerLevel;
            s.m_maxQuality = MaxQuality;
            s.m_equipStatusEffect = FrostEffect(iconSprite);
            // Clearing the set effect and the movement modifier drops whatever the cloned belt
            // carried, leaving armor and the frost effect.
            s.m_setStatusEffect = null;
            s.m_movementModifier = 0f;
            // frost Resistant on the item itself - the worn fold and the tooltip read it
            s.m_damageModifiers = new System.Collections.Generic.List<HitData.DamageModPair>
            {
                new HitData.DamageModPair { m_type = HitData.DamageType.Frost, m_modifier = HitData.DamageModifier.Resistant }
            };
            // Published before AddItem, so the shared data is reachable even when registration
            // reports false.
            Shared = s;

            bool ok = ItemManager.Instance.AddItem(slippers);
            // SlipperVisualPatch compares the hash passed to SetBeltEqipped against this value; it
            // is set even when AddItem returned false.
            Hash = PrefabName.GetStableHashCode();
            ModLog.Info($"SlipperItem: {PrefabName} added {ok} (armor {s.m_armor} +{s.m_armorPerLevel}/quality, max quality {s.m_maxQuality}, worn belt parts removed {removed}, worn skin grafted {grafted}, ground look slippers {legsAdded}, hash {Hash})");
            ModLog.Check("SlipperItem: armor at quality 1", s.m_armor, BaseArmor, 0.001);
            ModLog.Check("SlipperItem: max quality", s.m_maxQuality, MaxQuality);
        }

        /// <summary>The worn frost effect: an SE_Stats with a frost Resistant
        /// modifier, registered with Jotunn.</summary>
        private static StatusEffect FrostEffect(Sprite icon)
        {
            var effect = ScriptableObject.CreateInstance<SE_Stats>();
            effect.name = FrostEffectName;
            effect.m_name    = "$stevethetroll_se_frost";
            effect.m_tooltip = "$stevethetroll_se_frost_tooltip";
            effect.m_icon    = icon;
            effect.m_mods = new System.Collections.Generic.List<HitData.DamageModPair>
            {
                new HitData.DamageModPair { m_type = HitData.DamageType.Frost, m_modifier = HitData.DamageModifier.Resistant }
            };
            // Registering the wrapper hands the effect to Jotunn; the raw SE_Stats is returned and
            // becomes the equip effect.
            var wrapped = new Jotunn.Entities.CustomStatusEffect(effect, false);
            bool added = ItemManager.Instance.AddStatusEffect(wrapped);
            ModLog.Verbose($"SlipperItem: status effect {FrostEffectName} added {added} (icon {icon != null}, frost Resistant)");
            ModLog.Check("SlipperItem: frost status effect registered", added ? 1 : 0, 1);
            return effect;
        }

        /// <summary>Grafts the bundle's "attach_skin" part onto the prefab as one
        /// new, inactive child - the worn look. True when it carries a skinned
        /// mesh.</summary>
        private static bool AddSkin(GameObject prefab)
        {
            var parts = BundleAssets.Load<GameObject>("SlipperSkinParts");
            // A missing bundle object or a missing child both end here, leaving the item added but
            // without a worn model.
            Transform template = parts != null ? parts.transform.Find("attach_skin") : null;
            if (template == null)
            {
                ModLog.Error($"SlipperItem: bundle part SlipperSkinParts/attach_skin missing (prefab {parts != null}) - the slippers have no worn look");
                return false;
            }
            // Passing false keeps the template's local position, rotation and scale relative to
            // the prefab root.
            GameObject skin = UnityEngine.Object.Instantiate(template.gameObject, prefab.transform, false);
            // Renamed so the child carries exactly attach_skin rather than the name Instantiate
            // gives a copy.
            skin.name = "attach_skin";
            skin.SetActive(false); // the equipper re-activates it on wear
            // includeInactive is needed because the skin was just deactivated; without it the
            // renderer would not be found.
            SkinnedMeshRenderer smr = skin.GetComponentInChildren<SkinnedMeshRenderer>(true);
            ModLog.Verbose($"SlipperItem: worn skin grafted: {(smr != null && smr.sharedMesh != null ? $"{smr.sharedMesh.vertexCount} verts, {smr.sharedMaterials.Length} materials, {smr.bones.Length} bones" : "NO skinned mesh")}");
            return smr != null && smr.sharedMesh != null;
        }

        /// <summary>Removes the cloned belt's attach_* parts from the prefab and
        /// returns how many came off.</summary>
        private static int Strip(GameObject prefab)
        {
            // Children are collected first, because destroying them while enumerating
            // prefab.transform would change the set being walked.
            var parts = new System.Collections.Generic.List<GameObject>();
            foreach (Transform child in prefab.transform)
            {
                if (child.name.StartsWith("attach_"))
                {
                    parts.Add(child.gameObject);
                }
            }
            foreach (GameObject part in parts)
            {
                ModLog.Verbose($"SlipperItem: removing belt part {part.name}");
                // allowDestroyingAssets true lets the parts be removed from the prefab object at
                // once, before Add goes on to AddSkin.
                UnityEngine.Object.DestroyImmediate(part, true);
            }
            return parts.Count;
        }
    }
}

using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace SteveTheTroll.Features.Slippers.Infrastructure;

// The slippers are a clone of the vanilla BeltStrength item. The cloned belt parts (the attach_* children) are removed,
// a worn skin from the mod bundle is grafted in their place, and the item is moved to the Utility slot.
internal static class SlipperItem
{
    public const string PrefabName = "STT_TrollSlippers";
    public const string TokenName = "$stevethetroll_slippers";
    private const string BasePrefab = "BeltStrength";
    // The bundle asset used as the item icon.
    private const string IconName = "SlipperIcon";

    public const float BaseArmor = 5f;
    public const float ArmorPerLevel = 1f;
    public const int MaxQuality = 4;

    public const int TrollHideCost = 5;
    public const int RequirementCount = 3;
    public const int UpgradeCostPerItem = 2;

    internal static ItemDrop.ItemData.SharedData Shared;

    public static int Hash { get; private set; }

    // The equip status effect that gives the frost resistance.
    public const string FrostEffectName = "SE_STT_SlipperFrost";

    public static bool Install()
    {
        // Adding happens only once vanilla prefabs exist, because the clone needs the BeltStrength
        // prefab to copy from.
        Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable += Add;
        ModLog.Verbose($"SlipperItem: waiting for vanilla prefabs to clone {BasePrefab} as {PrefabName}");
        return true;
    }

    private static void Add()
    {
        // Unsubscribes itself first so a second raise of the event never clones the item twice.
        Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable -= Add;

        Jotunn.Configs.ItemConfig config = new Jotunn.Configs.ItemConfig
        {
            Name = TokenName,
            Description = "$stevethetroll_slippers_desc",
            CraftingStation = Jotunn.Configs.CraftingStations.Workbench,
            MinStationLevel = 1
        };
        // Third argument is the per-level amount: 2 troll hide for each quality above 1;
        // UpgradeCost turns that into the whole upgrade cost.
        config.AddRequirement(new Jotunn.Configs.RequirementConfig("TrollHide", TrollHideCost, UpgradeCostPerItem));
        config.AddRequirement(new Jotunn.Configs.RequirementConfig("DeerHide", 4));
        // The false flag is passed so blueberries follow a different rule from troll hide; it
        // still has a per-level amount of 2.
        config.AddRequirement(new Jotunn.Configs.RequirementConfig("Blueberries", 6, UpgradeCostPerItem, false));
        ModLog.Verbose(
            $"SlipperItem: recipe TrollHide x{TrollHideCost} ({UpgradeCostPerItem} per upgrade, every quality), "
            + $"DeerHide x4, Blueberries x{6} ({UpgradeCostPerItem} per upgrade), workbench level {config.MinStationLevel}");
        // Requirements[0] is the troll hide, so this check depends on it staying the first
        // requirement added.
        ModLog.Check("SlipperItem: recipe TrollHide", config.Requirements[0].Amount, TrollHideCost);

        // Icon = the bundle's SlipperIcon; when it cannot be loaded the cloned belt's icon stays.
        Sprite icon = SteveTheTroll.Integrations.Unity.BundleAssets.Load<Sprite>(IconName);
        if (icon != null)
        {
            config.Icons = new[] { icon };
        }
        else
        {
            ModLog.Warn($"SlipperItem: icon '{IconName}' not in the bundle (bundle loaded " + (SteveTheTroll.Bootstrap.Plugin.Bundle != null) + ") - the belt icon stays");
        }

        Jotunn.Entities.CustomItem slipper = new Jotunn.Entities.CustomItem(PrefabName, BasePrefab, config);
        // Without a prefab or ItemDrop nothing below can be set, so the item is never registered.
        if (slipper.ItemPrefab == null || slipper.ItemDrop == null)
        {
            ModLog.Error($"SlipperItem: could not clone {BasePrefab} - no slipper item");
            return;
        }

        // Strip runs before AddSkin, whose child is also named attach_skin; swapping the order
        // would destroy the grafted skin.
        int stripped = Strip(slipper.ItemPrefab);
        bool grafted = AddSkin(slipper.ItemPrefab);
        bool ground = SlipperDropModel.Build(slipper.ItemPrefab);

        ItemDrop.ItemData.SharedData data = slipper.ItemDrop.m_itemData.m_shared;
        data.m_itemType = ItemDrop.ItemData.ItemType.Utility;
        data.m_armor = BaseArmor;
        data.m_armorPerLevel = ArmorPerLevel;
        data.m_maxQuality = MaxQuality;
        // The frost effect is built here and shares the icon, so a missing bundle icon leaves the
        // effect without one.
        data.m_equipStatusEffect = FrostEffect(icon);
        // Clears the set effect cloned from the belt, so wearing the slippers never counts toward
        // that belt set.
        data.m_setStatusEffect = null;
        // no movement penalty
        data.m_movementModifier = 0f;
        // frost only: the slippers make the wearer resistant to frost damage
        data.m_damageModifiers = new System.Collections.Generic.List<HitData.DamageModPair>
        {
            new HitData.DamageModPair { m_type = HitData.DamageType.Frost, m_modifier = HitData.DamageModifier.Resistant }
        };
        // Shared is kept for other code to read; it stays null if the clone failed.
        Shared = data;

        bool added = Jotunn.Managers.ItemManager.Instance.AddItem(slipper);
        // The stable hash matches the hash VisEquipment reports for the worn item, used by
        // SlipperVisualPatch.
        Hash = PrefabName.GetStableHashCode();
        ModLog.Info($"SlipperItem: {PrefabName} added {added} (armor {data.m_armor} +{data.m_armorPerLevel}/quality, max quality {data.m_maxQuality}, worn belt parts removed {stripped}, worn skin grafted {grafted}, ground look slippers {ground}, hash {Hash})");
        ModLog.Check("SlipperItem: armor at quality 1", data.m_armor, BaseArmor, 0.001);
        ModLog.Check("SlipperItem: max quality", data.m_maxQuality, MaxQuality);
    }

    // A stats-only status effect that carries the frost resistance, registered with the item manager.
    private static StatusEffect FrostEffect(Sprite icon)
    {
        SE_Stats frost = ScriptableObject.CreateInstance<SE_Stats>();
        frost.name = FrostEffectName;
        frost.m_name = "$stevethetroll_se_frost";
        frost.m_tooltip = "$stevethetroll_se_frost_tooltip";
        frost.m_icon = icon;
        frost.m_mods = new System.Collections.Generic.List<HitData.DamageModPair>
        {
            new HitData.DamageModPair { m_type = HitData.DamageType.Frost, m_modifier = HitData.DamageModifier.Resistant }
        };
        // The false flag is passed through to the custom status effect as given; the effect is
        // returned even when registration fails.
        bool ok = Jotunn.Managers.ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(frost, false));
        ModLog.Verbose($"SlipperItem: status effect {FrostEffectName} added {ok} (icon {icon != null}, frost Resistant)");
        ModLog.Check("SlipperItem: frost status effect registered", ok ? 1 : 0, 1);
        return frost;
    }

    // Grafts the bundle's attach_skin (from SlipperSkinParts) onto the item prefab as an inactive child - the worn look.
    private static bool AddSkin(GameObject prefab)
    {
        GameObject parts = SteveTheTroll.Integrations.Unity.BundleAssets.Load<GameObject>("SlipperSkinParts");
        Transform skin = parts != null ? parts.transform.Find("attach_skin") : null;
        if (skin == null)
        {
            ModLog.Error($"SlipperItem: bundle part SlipperSkinParts/attach_skin missing (prefab {parts != null}) - the slippers have no worn look");
            return false;
        }
        // Instantiated with worldPositionStays false so the skin keeps its local pose relative to
        // the item root.
        GameObject grafted = Object.Instantiate(skin.gameObject, prefab.transform, false);
        grafted.name = skin.name;
        // Kept inactive on the item prefab; the worn look comes from this child rather than from
        // the dropped model.
        grafted.SetActive(false);
        SkinnedMeshRenderer smr = grafted.GetComponentInChildren<SkinnedMeshRenderer>(true);
        ModLog.Verbose("SlipperItem: worn skin grafted: " + (smr != null && smr.sharedMesh != null
            ? $"{smr.sharedMesh.vertexCount} verts, {smr.sharedMaterials.Length} materials, {smr.bones.Length} bones"
            : "NO skinned mesh"));
        // Grafting counts as successful only when a skinned mesh with a mesh is present, even
        // though the child stays either way.
        return smr != null && smr.sharedMesh != null;
    }

    // Removes every attach_* child the clone took over from the belt. Runs on the prefab at definition time.
    private static int Strip(GameObject prefab)
    {
        // Children are collected first and destroyed afterwards, since destroying while iterating
        // the transform would skip siblings.
        System.Collections.Generic.List<GameObject> removed = new System.Collections.Generic.List<GameObject>();
        foreach (Transform child in prefab.transform)
        {
            if (child.name.StartsWith("attach_"))
            {
                removed.Add(child.gameObject);
            }
        }
        foreach (GameObject part in removed)
        {
            ModLog.Verbose($"SlipperItem: removing belt part {part.name}");
            // DestroyImmediate with true is needed because this is a prefab asset, not a scene
            // instance.
            Object.DestroyImmediate(part, true);
        }
        return removed.Count;
    }
}

// Runs after the equipment visuals change and keeps a SlipperWearer on the character in step with whether the
// slippers are worn (and the mod is on).
internal static class SlipperVisualPatch
{
    internal static void Postfix(VisEquipment __instance, int hash)
    {
        // Hash 0 means the item was never added, so no wearer is tracked.
        if (__instance == null || SlipperItem.Hash == 0)
        {
            return;
        }
        bool wanted = hash == SlipperItem.Hash && SteveTheTroll.Configuration.ModSettings.On;
        if (!__instance.TryGetComponent<SlipperWearer>(out SlipperWearer track))
        {
            // A component is added only when the slippers are wanted; an existing one is kept and
            // switched off.
            if (!wanted)
            {
                return;
            }
            track = __instance.gameObject.AddComponent<SlipperWearer>();
        }
        track.Set(wanted);
    }
}

// Marks whether the slippers are on.
internal sealed class SlipperWearer : MonoBehaviour
{
    public bool On { get; private set; }

    public bool Set(bool on)
    {
        On = on;
        ModLog.Verbose($"SlipperWearer: {name} slippers {(on ? "on" : "off")}");
        return On == on;
    }
}

// The slippers' feature: on start it adds the hub tab and the KY-Items contribution; on stop it removes both.
// The item itself stays in the game until a restart.
internal sealed class SlippersFeature : KydlCore.Core.IFeature
{
    internal const string FeatureId = "slippers";

    private readonly bool _installed;

    internal SlippersFeature(bool installedAtStart) { _installed = installedAtStart; }

    public string Id => FeatureId;

    public bool IsEnabled() { return SteveTheTroll.Configuration.ModSettings.SlippersOn; }

    public bool Start()
    {
        if (!_installed)
        {
            ModLog.Warn("SlippersFeature: switched on, but the slippers were not added to the game at start - restart the game to get them");
            // Returns false: the item is only added at start, so turning the feature on later
            // cannot add it.
            return _installed;
        }
        bool tab = SteveTheTroll.Presentation.Hub.Registration.HubTabs.AddSlippers();
        bool coreTab = SteveTheTroll.Integrations.KydlCore.KyItemsContributions.Want(FeatureId, SlipperItem.PrefabName, KydlCore.Features.Items.Contracts.KyKind.Item);
        ModLog.Verbose($"SlippersFeature: started (tab {tab}, KY-Items {coreTab})");
        return tab && coreTab;
    }

    public bool Stop()
    {
        bool tab = SteveTheTroll.Presentation.Hub.Registration.HubTabs.Remove(FeatureId);
        bool coreTab = SteveTheTroll.Integrations.KydlCore.KyItemsContributions.Drop(FeatureId);
        ModLog.Verbose($"SlippersFeature: stopped (tab removed {tab}, KY-Items dropped {coreTab}; the item stays in the game until restart)");
        return tab && coreTab;
    }
}

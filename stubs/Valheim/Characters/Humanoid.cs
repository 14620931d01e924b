// Stand-in for the game's Humanoid class (Valheim), not the real one.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Humanoid : Character
{
    [Serializable]
    public partial class ItemSet
    {
        public string m_name = "";
        public GameObject[] m_items = new GameObject[0];
    }

    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public ItemSet[] m_randomSets = new ItemSet[0];

    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    protected ItemDrop.ItemData m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_unarmedWeapon;
    protected VisEquipment m_visEquipment;
    protected Attack m_currentAttack;
    private readonly HashSet<StatusEffect> m_equipmentStatusEffects = new HashSet<StatusEffect>();

    protected override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
    }

    protected virtual void Start()
    {
        if (!IsPlayer() && m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) GiveDefaultItems();
    }

    protected virtual void Update()
    {
        if (m_currentAttack != null && !m_currentAttack.Update(Time.deltaTime)) m_currentAttack = null;
    }

    public Inventory GetInventory() => m_inventory;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GiveDefaultItems()
    {
        foreach (GameObject prefab in m_defaultItems) GiveDefaultItem(prefab);
        if (m_randomWeapon != null && m_randomWeapon.Length > 0)
            GiveDefaultItem(m_randomWeapon[UnityEngine.Random.Range(0, m_randomWeapon.Length)]);
        if (m_randomSets != null && m_randomSets.Length > 0)
            foreach (GameObject prefab in m_randomSets[UnityEngine.Random.Range(0, m_randomSets.Length)].m_items) GiveDefaultItem(prefab);
    }

    private void GiveDefaultItem(GameObject prefab)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        if (m_inventory.AddItem(item)) EquipItem(item, false);
    }

    /// <summary>
    /// Both this method and UnequipItem ignore triggerEquipEffects in this stub, so no equip effect
    /// is ever played; the game's Humanoid plays the item's equip effects when the flag is true.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !m_inventory.GetAllItems().Contains(item)) return false;
        if (IsItemEquiped(item)) return true;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.Torch:
            case ItemDrop.ItemData.ItemType.Tool:
                Swap(ref m_rightItem, item);
                if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon) Swap(ref m_leftItem, null);
                break;
            // Shields and bows only replace the left slot in this stub, so a two-handed weapon can
            // stay in the right hand beside them; the game's Humanoid also empties the right hand
            // when a bow is equipped.
            case ItemDrop.ItemData.ItemType.Shield:
            case ItemDrop.ItemData.ItemType.Bow:
                Swap(ref m_leftItem, item);
                break;
            case ItemDrop.ItemData.ItemType.Chest: Swap(ref m_chestItem, item); break;
            case ItemDrop.ItemData.ItemType.Legs: Swap(ref m_legItem, item); break;
            case ItemDrop.ItemData.ItemType.Helmet: Swap(ref m_helmetItem, item); break;
            case ItemDrop.ItemData.ItemType.Shoulder: Swap(ref m_shoulderItem, item); break;
            case ItemDrop.ItemData.ItemType.Utility: Swap(ref m_utilityItem, item); break;
            // Item types not listed, such as ammo, are refused in this stub, unlike the game's
            // Humanoid, which equips ammo into a slot of its own.
            default: return false;
        }
        SetupEquipment();
        return true;
    }

    private static void Swap(ref ItemDrop.ItemData slot, ItemDrop.ItemData item)
    {
        if (slot != null) slot.m_equipped = false;
        slot = item;
        if (item != null) item.m_equipped = true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) Swap(ref m_rightItem, null);
        if (m_leftItem == item) Swap(ref m_leftItem, null);
        if (m_chestItem == item) Swap(ref m_chestItem, null);
        if (m_legItem == item) Swap(ref m_legItem, null);
        if (m_helmetItem == item) Swap(ref m_helmetItem, null);
        if (m_shoulderItem == item) Swap(ref m_shoulderItem, null);
        if (m_utilityItem == item) Swap(ref m_utilityItem, null);
        SetupEquipment();
    }

    public void UnequipAllItems()
    {
        foreach (ItemDrop.ItemData item in Equipped()) UnequipItem(item, false);
    }

    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && Array.IndexOf(Equipped(), item) >= 0;

    private ItemDrop.ItemData[] Equipped() =>
        Array.FindAll(new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem }, i => i != null);

    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem ?? m_leftItem ?? m_unarmedWeapon;

    private int GetSetCount(string setName)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in Equipped())
            if (item.m_shared.m_setName == setName) count++;
        return count;
    }

    private void SetupEquipment()
    {
        if (m_visEquipment != null)
        {
            // Only helmet, chest, legs and utility are sent to VisEquipment in this stub; the
            // game's Humanoid also shows the right-hand, left-hand and shoulder items.
            m_visEquipment.SetHelmetItem(Prefab(m_helmetItem));
            m_visEquipment.SetChestItem(Prefab(m_chestItem));
            m_visEquipment.SetLegItem(Prefab(m_legItem));
            m_visEquipment.SetUtilityItem(Prefab(m_utilityItem));
            m_visEquipment.UpdateEquipmentVisuals();
        }
        UpdateEquipmentStatusEffects();
    }

    private static string Prefab(ItemDrop.ItemData item) => item != null && item.m_dropPrefab != null ? item.m_dropPrefab.name : "";

    // Equip effects of worn items and set effects of complete sets are on; the others come off.
    private void UpdateEquipmentStatusEffects()
    {
        var now = new HashSet<StatusEffect>();
        foreach (ItemDrop.ItemData item in Equipped())
        {
            if (item.m_shared.m_equipStatusEffect != null) now.Add(item.m_shared.m_equipStatusEffect);
            if (item.m_shared.m_setStatusEffect != null && !string.IsNullOrEmpty(item.m_shared.m_setName)
                && GetSetCount(item.m_shared.m_setName) >= item.m_shared.m_setSize)
                now.Add(item.m_shared.m_setStatusEffect);
        }
        foreach (StatusEffect se in m_equipmentStatusEffects)
            if (!now.Contains(se)) m_seman.RemoveStatusEffect(se.NameHash());
        foreach (StatusEffect se in now) m_seman.AddStatusEffect(se);
        m_equipmentStatusEffects.Clear();
        m_equipmentStatusEffects.UnionWith(now);
    }

    public override bool InAttack() => m_currentAttack != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (InAttack() || IsDead() || IsStaggering()) return false;
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        Attack attack = weapon == null ? null : secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (attack == null || attack.m_attackType == Attack.AttackType.None) return false;
        Attack current = attack.Clone();
        if (!current.Start(this, weapon, target, m_animEvent)) return false;
        m_currentAttack = current;
        return true;
    }
}

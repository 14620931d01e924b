// Stand-in for the game's Inventory class (Valheim), not the real one: one stack per slot, stacks fill up by item name and quality.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Inventory
{
    private string m_name;
    private Sprite m_bkg;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_width, m_height;
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = w;
        m_height = h;
    }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public int NrOfItems() => m_inventory.Count;
    public bool HaveEmptySlot() => m_inventory.Count < m_width * m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public List<ItemDrop.ItemData> GetEquippedItems() => m_inventory.FindAll(i => i.m_equipped);

    public int CountItems(string name)
    {
        int n = 0;
        foreach (var item in m_inventory)
            if (item.m_shared.m_name == name) n += item.m_stack;
        return n;
    }

    private static bool Stacks(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
        a != b && a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_shared.m_maxStackSize > 1;

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        int room = (m_width * m_height - m_inventory.Count) * Mathf.Max(1, item.m_shared.m_maxStackSize);
        foreach (var have in m_inventory)
            if (Stacks(have, item)) room += Mathf.Max(0, have.m_shared.m_maxStackSize - have.m_stack);
        return room >= stack;
    }

    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || m_inventory.Contains(item) || !CanAddItem(item)) return false;
        int left = item.m_stack;
        foreach (var have in m_inventory)
        {
            if (left <= 0) break;
            if (!Stacks(have, item)) continue;
            int moved = Mathf.Min(left, have.m_shared.m_maxStackSize - have.m_stack);
            if (moved <= 0) continue;
            have.m_stack += moved;
            left -= moved;
        }
        while (left > 0)
        {
            var slot = item.Clone();
            slot.m_stack = Mathf.Min(left, Mathf.Max(1, item.m_shared.m_maxStackSize));
            left -= slot.m_stack;
            m_inventory.Add(left == 0 && slot.m_stack == item.m_stack ? item : slot);
        }
        Changed();
        return true;
    }

    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        var item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = Mathf.Min(amount, Mathf.Max(1, item.m_shared.m_maxStackSize));
        return AddItem(item) ? item : null;
    }

    /// <summary>
    /// The arguments variant, crafterID, crafterName, pickedUp and fromServer are ignored here,
    /// while the game's Inventory stores the variant and crafter on the new item.
    /// </summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp, bool fromServer)
    {
        var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        var item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = Mathf.Min(stack, Mathf.Max(1, item.m_shared.m_maxStackSize));
        item.m_quality = quality;
        return AddItem(item) ? item : null;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    /// <summary>
    /// Only the prefab name, stack, quality and equipped flag are written, with no version number,
    /// grid position or durability, so these packages do not match the game's inventory format and
    /// only this stub's Load reads them.
    /// </summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (var item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_equipped);
        }
    }

    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            string prefab = pkg.ReadString();
            int stack = pkg.ReadInt(), quality = pkg.ReadInt();
            bool equipped = pkg.ReadBool();
            var drop = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>() : null;
            if (drop == null) continue;
            var item = drop.m_itemData.Clone();
            item.m_dropPrefab = drop.gameObject;
            item.m_stack = stack;
            item.m_quality = quality;
            item.m_equipped = equipped;
            m_inventory.Add(item);
        }
        Changed();
    }

    private void Changed() => m_onChanged?.Invoke();
}

// Stand-in for the game's ObjectDB and Recipe (Valheim), not the real ones.
using System.Collections.Generic;
using UnityEngine;

public partial class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public List<TerrainOp> m_terrainOps = new List<TerrainOp>();
    public Dictionary<int, TerrainOp> m_terrainOpsByHash = new Dictionary<int, TerrainOp>();

    private void Awake()
    {
        instance = this;
        // Fills an empty item list with the placeholder items, which the game's ObjectDB does not
        // do on Awake.
        if (m_items.Count == 0) VanillaPrefabs.AddItems(m_items);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetItemPrefab(string name) => m_items.Find(i => i != null && i.name == name);

    public Recipe GetRecipe(ItemDrop.ItemData item) =>
        item == null ? null : m_recipes.Find(r => r != null && r.m_item != null && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);

    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.Find(se => se != null && se.NameHash() == nameHash);

    public bool TryGetTerrainOp(string name, out TerrainOp op) => m_terrainOpsByHash.TryGetValue(name.GetStableHashCode(), out op);
}

public partial class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

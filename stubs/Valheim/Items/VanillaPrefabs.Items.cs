// Stand-in for the game's vanilla items, pieces and world objects: plain placeholder prefabs (Valheim content), not the real ones.
using System.Collections.Generic;
using UnityEngine;
using IT = ItemDrop.ItemData.ItemType;

static partial class VanillaPrefabs
{
    private static GameObject s_holder;
    private static readonly List<GameObject> s_items = new List<GameObject>(), s_pieces = new List<GameObject>();
    private static readonly Mesh s_blank = new Mesh { name = "placeholder" };

    // name, type, max stack, weight, armour, worn child
    private static readonly (string name, IT type, int stack, float weight, float armor, string child)[] Items =
    {
        ("TrollHide", IT.Material, 50, 2f, 0f, null), ("DeerHide", IT.Material, 50, 1f, 0f, null),
        ("Blueberries", IT.Consumable, 50, 0.1f, 0f, null), ("RoundLog", IT.Material, 50, 2f, 0f, null),
        ("FineWood", IT.Material, 50, 2f, 0f, null), ("Thistle", IT.Material, 50, 0.1f, 0f, null),
        ("Wood", IT.Material, 50, 2f, 0f, null), ("Stone", IT.Material, 50, 2f, 0f, null),
        ("WolfPelt", IT.Material, 50, 1f, 0f, null), ("LinenThread", IT.Material, 50, 0.5f, 0f, null),
        ("Iron", IT.Material, 30, 1f, 0f, null), ("CopperOre", IT.Material, 30, 10f, 0f, null),
        ("TinOre", IT.Material, 30, 10f, 0f, null), ("Resin", IT.Material, 50, 0.3f, 0f, null),
        ("Flint", IT.Material, 50, 1f, 0f, null), ("SaddleLox", IT.Misc, 1, 10f, 0f, null),
        ("BeltStrength", IT.Utility, 1, 1f, 0f, "attach_skin"), ("HelmetTrollLeather", IT.Helmet, 1, 2f, 6f, "attach"),
        ("ArmorTrollLeatherChest", IT.Chest, 1, 5f, 6f, "attach_skin"), ("ArmorTrollLeatherLegs", IT.Legs, 1, 5f, 6f, "attach_skin"),
        ("SledgeIron", IT.TwoHandedWeapon, 1, 20f, 0f, "attach"), ("Battleaxe", IT.TwoHandedWeapon, 1, 3.5f, 0f, "attach"),
        ("Hammer", IT.Tool, 1, 2f, 0f, "attach"),
    };

    private static readonly string[] Building =
    {
        "wood_pole", "wood_floor", "woodiron_beam", "woodiron_beam_45", "woodiron_pole", "iron_wall_2x2", "iron_floor_2x2",
        "stone_floor_2x2", "stone_wall_4x2", "darkwood_roof", "darkwood_roof_ocorner", "piece_cloth_hanging_door_blue",
        "piece_grausten_stonestair", "Lantern_DN",
    };

    internal static void AddItems(List<GameObject> prefabs) => AddNew(prefabs, Built(s_items));

    internal static void AddPieces(List<GameObject> prefabs) => AddNew(prefabs, Built(s_pieces));

    private static void AddNew(List<GameObject> to, List<GameObject> from)
    {
        foreach (var go in from)
            if (!to.Contains(go)) to.Add(go);
    }

    private static List<GameObject> Built(List<GameObject> list)
    {
        if (s_holder == null) Build();
        return list;
    }

    private static void Build()
    {
        // Prefabs live under an inactive holder, so they never wake; their copies (Instantiate) do.
        s_holder = new GameObject("VanillaPrefabs");
        s_holder.SetActive(false);
        Object.DontDestroyOnLoad(s_holder);
        foreach (var it in Items) s_items.Add(Item(it.name, it.type, it.stack, it.weight, it.armor, it.child));

        foreach (var name in Building) Piece(name);
        Piece("piece_chest").AddComponent<Container>().Set(c => { c.m_name = "$piece_chest"; c.m_width = 6; c.m_height = 4; });
        var sign = Piece("sign");
        sign.AddComponent<Sign>();
        Child(sign, "Text", false).AddComponent<TMPro.TextMeshProUGUI>();
        var bench = Piece("piece_workbench");
        bench.AddComponent<CraftingStation>().m_name = "$piece_workbench";
        var area = Child(bench, "PlayerBase", false);
        area.AddComponent<EffectArea>().m_type = EffectArea.Type.PlayerBase;
        area.AddComponent<SphereCollider>().Set(s => { s.isTrigger = true; s.radius = 20f; });
        Piece("mud_road_v2").AddComponent<TerrainOp>();
        // The Karve gets no Piece, so it stays off the hammer's table built below, unlike the
        // game's Karve, which is built with the hammer.
        var karve = Piece("Karve", piece: false);
        karve.AddComponent<Ship>();
        karve.GetComponent<WearNTear>().m_health = 1000f;
        Net("CargoCrate").AddComponent<Container>().Set(c => { c.m_name = "$ship_cargo"; c.m_width = 4; c.m_height = 2; });

        // A beech that falls into a log, a copper rock with two hit areas and a tin rock.
        var log = Net("beech_log");
        Child(log, "log", true);
        log.AddComponent<TreeLog>().Set(t => { t.m_health = 60f; t.m_dropWhenDestroyed = Drops(("Wood", 10)); });
        var beech = Net("Beech1");
        Child(beech, "trunk", true);
        beech.AddComponent<TreeBase>().Set(t => { t.m_health = 30f; t.m_logPrefab = log; t.m_dropWhenDestroyed = Drops(("Wood", 2)); });
        var copper = Net("rock4_copper");
        Child(copper, "area0", true);
        Child(copper, "area1", true).transform.localPosition = new Vector3(2f, 0f, 0f);
        copper.AddComponent<MineRock5>().Set(r => { r.m_name = "$piece_deposit_copper"; r.m_health = 60f; r.m_minToolTier = 2; r.m_dropItems = Drops(("CopperOre", 3), ("Stone", 2)); });
        var tin = Net("MineRock_Tin");
        Child(tin, "rock", true);
        tin.AddComponent<MineRock>().Set(r => { r.m_name = "$piece_deposit_tin"; r.m_health = 40f; r.m_minToolTier = 2; r.m_dropItems = Drops(("TinOre", 2), ("Stone", 2)); });

        var table = new GameObject("_HammerPieceTable").AddComponent<PieceTable>();
        table.transform.SetParent(s_holder.transform, false);
        foreach (var p in s_pieces)
            if (p.GetComponent<Piece>() != null) table.m_pieces.Add(p);
        s_items.Find(i => i.name == "Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;
    }

    private static GameObject Net(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(s_holder.transform, false);
        go.AddComponent<ZNetView>().m_persistent = true;
        s_pieces.Add(go);
        return go;
    }

    private static GameObject Child(GameObject parent, string name, bool visible)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        if (!visible) return go;
        go.AddComponent<MeshFilter>().sharedMesh = s_blank;
        go.AddComponent<MeshRenderer>();
        go.AddComponent<BoxCollider>();
        return go;
    }

    private static GameObject Item(string name, IT type, int stack, float weight, float armor, string child)
    {
        var go = Net(name);
        s_pieces.Remove(go);
        Child(go, name == "BeltStrength" ? "attach" : "model", true); // the belt's ground look sits under "attach" (SlipperDropModel)
        if (child != null) Child(go, child, true).SetActive(child == "attach");
        var s = go.AddComponent<ItemDrop>().m_itemData.m_shared;
        s.m_name = "$item_" + name.ToLowerInvariant();
        s.m_description = s.m_name + "_description";
        s.m_itemType = type;
        s.m_maxStackSize = stack;
        s.m_weight = weight;
        s.m_armor = armor;
        s.m_armorPerLevel = armor > 0f ? 2f : 0f;
        s.m_maxQuality = type is IT.Material or IT.Consumable or IT.Misc ? 1 : 4;
        s.m_useDurability = s.m_maxQuality > 1;
        if (type == IT.TwoHandedWeapon)
        {
            s.m_toolTier = 2;
            s.m_damages.m_blunt = name == "SledgeIron" ? 35f : 0f;
            s.m_damages.m_slash = name == "Battleaxe" ? 70f : 0f;
            s.m_damages.m_chop = name == "Battleaxe" ? 50f : 0f;
            s.m_damages.m_pickaxe = name == "SledgeIron" ? 50f : 0f;
            s.m_skillType = name == "SledgeIron" ? Skills.SkillType.Clubs : Skills.SkillType.Axes;
            s.m_attack.m_attackAnimation = name == "SledgeIron" ? "swing_sledge" : "battleaxe_attack";
            s.m_attack.m_attackChainLevels = name == "SledgeIron" ? 1 : 3;
        }
        return go;
    }

    private static GameObject Piece(string name, bool piece = true)
    {
        var go = Net(name);
        var fresh = Child(go, "new", true);
        var wear = go.AddComponent<WearNTear>();
        wear.m_new = fresh;
        wear.m_health = 400f;
        if (piece) go.AddComponent<Piece>().m_name = "$piece_" + name.ToLowerInvariant();
        return go;
    }

    private static DropTable Drops(params (string item, int stack)[] drops)
    {
        var table = new DropTable();
        foreach (var (item, stack) in drops)
            table.m_drops.Add(new DropTable.DropData { m_item = s_items.Find(i => i.name == item), m_stackMin = stack });
        return table;
    }

    private static T Set<T>(this T target, System.Action<T> set)
    {
        set(target);
        return target;
    }
}

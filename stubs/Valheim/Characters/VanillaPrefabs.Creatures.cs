// Stand-in for the game's creature prefabs (Troll, Wolf, Greydwarf, Player and the troll's attack items): plain placeholders, not the real ones.
using System.Collections.Generic;
using UnityEngine;

static partial class VanillaPrefabs
{
    private static GameObject s_creatureRoot;

    // Templates sit under an inactive root: they run nothing themselves, their copies (Instantiate) are active.
    private static GameObject Inactive(string name)
    {
        if (s_creatureRoot == null)
        {
            s_creatureRoot = new GameObject("VanillaCreatures");
            s_creatureRoot.SetActive(false);
        }
        var go = new GameObject(name);
        go.transform.SetParent(s_creatureRoot.transform, false);
        return go;
    }

    private static GameObject Creature(List<GameObject> prefabs, string name)
    {
        GameObject go = Inactive(name);
        go.AddComponent<ZNetView>().m_persistent = true;
        prefabs.Add(go);
        return go;
    }

    private static Transform Bone(Transform parent, string name, float x, float y, float z)
    {
        var bone = new GameObject(name).transform;
        bone.SetParent(parent, false);
        bone.localPosition = new Vector3(x, y, z);
        return bone;
    }

    // A plain bone chain scaled to the height, with the bone names the mod looks up (Hips, Spine1, Spine2, Head, hands).
    private static Transform Skeleton(Transform visual, float height)
    {
        float h = height / 10f;
        Transform hips = Bone(Bone(visual, "Armature", 0f, 0f, 0f), "Hips", 0f, h * 5f, 0f);
        Transform spine2 = Bone(Bone(Bone(hips, "Spine", 0f, h, 0f), "Spine1", 0f, h, 0f), "Spine2", 0f, h, 0f);
        Bone(Bone(spine2, "Neck", 0f, h, 0f), "Head", 0f, h, 0f);
        Bone(spine2, "LeftHand", -h * 2f, -h, h);
        Bone(spine2, "RightHand", h * 2f, -h, h);
        return hips;
    }

    private static void Visual(GameObject go, float radius, float height, bool body)
    {
        var visual = new GameObject("Visual");
        visual.transform.SetParent(go.transform, false);
        Transform hips = Skeleton(visual.transform, height);
        visual.AddComponent<Animator>();
        visual.AddComponent<CharacterAnimEvent>();
        go.AddComponent<Rigidbody>();
        CapsuleCollider capsule = go.AddComponent<CapsuleCollider>();
        capsule.radius = radius;
        capsule.height = height;
        capsule.center = new Vector3(0f, height * 0.5f, 0f);
        VisEquipment vis = go.AddComponent<VisEquipment>();
        if (!body) return;
        var model = new GameObject("body");
        model.transform.SetParent(visual.transform, false);
        vis.m_bodyModel = model.AddComponent<SkinnedMeshRenderer>();
        vis.m_bodyModel.rootBone = hips;
        vis.m_bodyModel.bones = hips.GetComponentsInChildren<Transform>();
    }

    private static GameObject AttackItem(List<GameObject> prefabs, string name, Attack.AttackType type, float blunt, float tool, float range)
    {
        GameObject go = Creature(prefabs, name);
        ItemDrop.ItemData.SharedData s = go.AddComponent<ItemDrop>().m_itemData.m_shared;
        s.m_name = name;
        s.m_itemType = ItemDrop.ItemData.ItemType.TwoHandedWeapon;
        s.m_damages = new HitData.DamageTypes { m_blunt = blunt, m_chop = tool, m_pickaxe = tool };
        s.m_toolTier = 2;
        s.m_attack = new Attack { m_attackType = type, m_attackAnimation = name, m_attackRange = range };
        s.m_secondaryAttack = null;
        s.m_aiAttackRange = range;
        return go;
    }

    internal static void AddCreatures(List<GameObject> prefabs)
    {
        GameObject punch = AttackItem(prefabs, "troll_punch", Attack.AttackType.Horizontal, 70f, 40f, 3f);
        GameObject slam = AttackItem(prefabs, "troll_groundslam", Attack.AttackType.Vertical, 70f, 40f, 3f);
        GameObject logH = AttackItem(prefabs, "troll_log_swing_h", Attack.AttackType.Horizontal, 70f, 60f, 4f);
        GameObject logV = AttackItem(prefabs, "troll_log_swing_v", Attack.AttackType.Vertical, 70f, 60f, 4f);

        GameObject troll = Creature(prefabs, "Troll");
        Visual(troll, 1.2f, 5f, false);
        Humanoid t = troll.AddComponent<Humanoid>();
        t.m_name = "$enemy_troll";
        t.m_faction = Character.Faction.ForestMonsters;
        t.m_health = 600f;
        t.m_walkSpeed = 2f;
        t.m_speed = 4f;
        t.m_runSpeed = 7f;
        t.m_swimSpeed = 2f;
        t.m_swimDepth = 2.5f;
        t.m_damageModifiers.m_pierce = HitData.DamageModifier.Weak;
        t.m_randomSets = new[]
        {
            new Humanoid.ItemSet { m_name = "Unarmed", m_items = new[] { punch, slam } },
            new Humanoid.ItemSet { m_name = "Log", m_items = new[] { logH, logV } }
        };
        MonsterAI ai = troll.AddComponent<MonsterAI>();
        ai.m_pathAgentType = Pathfinding.AgentType.TrollSize;
        ai.m_idleSound = new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = Inactive("sfx_troll_idle") } } };

        GameObject wolf = Creature(prefabs, "Wolf");
        Visual(wolf, 0.5f, 1.2f, false);
        Humanoid w = wolf.AddComponent<Humanoid>();
        w.m_name = "$enemy_wolf";
        w.m_faction = Character.Faction.MountainMonsters;
        w.m_health = 80f;
        w.m_defaultItems = new[] { AttackItem(prefabs, "Wolf_Attack1", Attack.AttackType.Horizontal, 20f, 0f, 2f) };
        wolf.AddComponent<MonsterAI>();
        Tameable tame = wolf.AddComponent<Tameable>();
        tame.m_commandable = true;

        GameObject greydwarf = Creature(prefabs, "Greydwarf");
        Visual(greydwarf, 0.5f, 1.8f, false);
        // No faction is set, so the greydwarf keeps the stub Character's default; the game's
        // greydwarf belongs to ForestMonsters.
        Humanoid g = greydwarf.AddComponent<Humanoid>();
        g.m_name = "$enemy_greydwarf";
        g.m_health = 40f;
        g.m_defaultItems = new[] { AttackItem(prefabs, "Greydwarf_attack", Attack.AttackType.Horizontal, 10f, 0f, 2f) };
        greydwarf.AddComponent<MonsterAI>();

        GameObject player = Creature(prefabs, "Player");
        Visual(player, 0.4f, 1.85f, true);
        Player p = player.AddComponent<Player>();
        p.m_name = "Human";
        p.m_faction = Character.Faction.Players;
        p.m_health = 25f;
    }
}

// Stand-in for the game's ItemDrop class with ItemData and SharedData, and the Skills.SkillType it names (Valheim), not the real ones.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ItemDrop : MonoBehaviour
{
    private static readonly List<ItemDrop> s_instances = new List<ItemDrop>();

    public ItemData m_itemData = new ItemData();

    private void Awake()
    {
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null)
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(name.Replace("(Clone)", "").Trim());
        if (!s_instances.Contains(this)) s_instances.Add(this);
    }

    private void OnDestroy() => s_instances.Remove(this);

    public void RequestOwn()
    {
        var view = GetComponent<ZNetView>();
        if (view != null && view.IsValid() && !view.IsOwner()) view.ClaimOwnership();
    }

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item?.m_dropPrefab == null) return null;
        var drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        if (drop == null) return null;
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_equipped = false;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        return drop;
    }

    [Serializable]
    public partial class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Legs, Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool }
        public enum HelmetHairType { Default, Hidden }

        public int m_stack = 1;
        public int m_quality = 1;
        public bool m_equipped;
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();

        /// <summary>
        /// The worldLevel argument is ignored in this stub; the game's GetArmor also adds a bonus
        /// for each world level.
        /// </summary>
        public float GetArmor() => GetArmor(m_quality, 0f);
        public float GetArmor(int quality, float worldLevel) => m_shared.m_armor + Mathf.Max(0, quality - 1) * m_shared.m_armorPerLevel;

        public HitData.DamageTypes GetDamage()
        {
            HitData.DamageTypes d = m_shared.m_damages, p = m_shared.m_damagesPerLevel;
            float q = Mathf.Max(0, m_quality - 1);
            d.m_blunt += p.m_blunt * q; d.m_slash += p.m_slash * q; d.m_pierce += p.m_pierce * q; d.m_chop += p.m_chop * q;
            d.m_pickaxe += p.m_pickaxe * q; d.m_fire += p.m_fire * q; d.m_frost += p.m_frost * q;
            d.m_lightning += p.m_lightning * q; d.m_poison += p.m_poison * q; d.m_spirit += p.m_spirit * q;
            return d;
        }

        /// <summary>
        /// The tooltip here holds only the description, armor, quality, weight and the two
        /// status-effect lines; the game's tooltip lists many more stats, such as durability and
        /// damage.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool useSetBonus = true)
        {
            var s = item.m_shared;
            var text = new System.Text.StringBuilder();
            text.Append(s.m_description);
            if (s.m_itemType is ItemType.Helmet or ItemType.Chest or ItemType.Legs or ItemType.Shoulder) text.Append("\n$item_armor: <color=orange>" + item.GetArmor(qualityLevel, worldLevel) + "</color>");
            if (s.m_maxQuality > 1) text.Append("\n$item_quality: <color=orange>" + qualityLevel + "</color>");
            text.Append("\n$item_weight: <color=orange>" + (s.m_weight * (stackOverride > 0 ? stackOverride : item.m_stack)).ToString("0.0") + "</color>");
            if (s.m_equipStatusEffect != null) text.Append("\n\n$item_equipeffect: <color=orange>" + s.m_equipStatusEffect.m_name + "</color>");
            if (useSetBonus && s.m_setStatusEffect != null && !string.IsNullOrEmpty(s.m_setName))
                text.Append("\n\n$item_seteffect (" + s.m_setSize + " $item_parts): <color=orange>" + s.m_setStatusEffect.m_name + "</color>");
            return text.ToString();
        }

        [Serializable]
        public partial class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public bool m_teleportable = true;
            public PieceTable m_buildPieces;
            public string m_setName = "";
            public int m_setSize;
            public StatusEffect m_setStatusEffect;
            public StatusEffect m_equipStatusEffect;
            public StatusEffect m_consumeStatusEffect;
            public float m_movementModifier;
            public HelmetHairType m_helmetHideHair;
            public HelmetHairType m_helmetHideBeard;
            public float m_armor;
            public float m_armorPerLevel = 1f;
            public List<HitData.DamageModPair> m_damageModifiers = new List<HitData.DamageModPair>();
            public bool m_useDurability;
            public bool m_destroyBroken = true;
            public bool m_canBeReparied = true;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public int m_toolTier;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_attackForce = 30f;
            public Skills.SkillType m_skillType;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public float m_aiAttackRange = 2f;
            public float m_aiAttackInterval = 2f;
        }
    }
}

public partial class Skills
{
    public enum SkillType { None, Clubs, Axes, Pickaxes }
}

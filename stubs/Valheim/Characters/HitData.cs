// Stand-in for the game's HitData class (Valheim), not the real one.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class HitData
{
    [Flags]
    public enum DamageType
    {
        Blunt = 1, Slash = 2, Pierce = 4, Chop = 8, Pickaxe = 16, Fire = 32, Frost = 64, Lightning = 128, Poison = 256, Spirit = 512
    }

    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }

    public enum HitType { Undefined, PlayerHit, EnemyHit }

    [Serializable]
    public partial struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    [Serializable]
    public partial struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public float GetTotalDamage() =>
            m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier;
            m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier;
            m_spirit *= multiplier;
        }

        // Armour takes off the whole armour value from big hits and shrinks small hits quadratically.
        public void ApplyArmor(float armor)
        {
            if (armor <= 0f) return;
            float total = m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
            if (total <= 0f) return;
            float left = total < armor * 2f ? total * total / (armor * 4f) : total - armor;
            float f = left / total;
            m_damage *= f; m_blunt *= f; m_slash *= f; m_pierce *= f; m_fire *= f; m_frost *= f; m_lightning *= f; m_poison *= f; m_spirit *= f;
        }

        public void ApplyResistance(DamageModifiers mods)
        {
            m_blunt *= Factor(mods.m_blunt); m_slash *= Factor(mods.m_slash); m_pierce *= Factor(mods.m_pierce);
            m_chop *= Factor(mods.m_chop); m_pickaxe *= Factor(mods.m_pickaxe); m_fire *= Factor(mods.m_fire);
            m_frost *= Factor(mods.m_frost); m_lightning *= Factor(mods.m_lightning); m_poison *= Factor(mods.m_poison);
            m_spirit *= Factor(mods.m_spirit);
        }

        private static float Factor(DamageModifier m)
        {
            switch (m)
            {
                case DamageModifier.Resistant: return 0.5f;
                case DamageModifier.VeryResistant: return 0.25f;
                case DamageModifier.SlightlyResistant: return 0.75f;
                case DamageModifier.Weak: return 1.5f;
                case DamageModifier.VeryWeak: return 2f;
                case DamageModifier.SlightlyWeak: return 1.25f;
                case DamageModifier.Immune:
                case DamageModifier.Ignore: return 0f;
                default: return 1f;
            }
        }
    }

    [Serializable]
    public partial struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public void Apply(List<DamageModPair> modifiers)
        {
            if (modifiers == null) return;
            foreach (DamageModPair pair in modifiers)
            {
                switch (pair.m_type)
                {
                    case DamageType.Blunt: Better(ref m_blunt, pair.m_modifier); break;
                    case DamageType.Slash: Better(ref m_slash, pair.m_modifier); break;
                    case DamageType.Pierce: Better(ref m_pierce, pair.m_modifier); break;
                    case DamageType.Chop: Better(ref m_chop, pair.m_modifier); break;
                    case DamageType.Pickaxe: Better(ref m_pickaxe, pair.m_modifier); break;
                    case DamageType.Fire: Better(ref m_fire, pair.m_modifier); break;
                    case DamageType.Frost: Better(ref m_frost, pair.m_modifier); break;
                    case DamageType.Lightning: Better(ref m_lightning, pair.m_modifier); break;
                    case DamageType.Poison: Better(ref m_poison, pair.m_modifier); break;
                    case DamageType.Spirit: Better(ref m_spirit, pair.m_modifier); break;
                }
            }
        }

        // Immune and Ignore always win; otherwise the stronger resistance replaces a weaker one.
        private static void Better(ref DamageModifier current, DamageModifier next)
        {
            if (current == DamageModifier.Immune || current == DamageModifier.Ignore) return;
            if (next == DamageModifier.Immune || next == DamageModifier.Ignore || Rank(next) > Rank(current)) current = next;
        }

        private static int Rank(DamageModifier m)
        {
            switch (m)
            {
                case DamageModifier.VeryWeak: return -3;
                case DamageModifier.Weak: return -2;
                case DamageModifier.SlightlyWeak: return -1;
                case DamageModifier.SlightlyResistant: return 1;
                case DamageModifier.Resistant: return 2;
                case DamageModifier.VeryResistant: return 3;
                default: return 0;
            }
        }
    }

    public DamageTypes m_damage;
    public short m_toolTier;
    public float m_staggerMultiplier = 1f;
    public Vector3 m_point = Vector3.zero;
    public Vector3 m_dir = Vector3.zero;
    public HitType m_hitType;
    /// <summary>
    /// This holds the Character itself, while the game stores the attacker's ZDOID and looks the
    /// attacker up when asked.
    /// </summary>
    private Character m_attacker;

    public void SetAttacker(Character attacker) => m_attacker = attacker;

    public Character GetAttacker() => m_attacker;

    public float GetTotalDamage() => m_damage.GetTotalDamage();
}

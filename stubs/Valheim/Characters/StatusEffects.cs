// Stand-in for the game's status effect classes (StatusEffect, SE_Stats, SEMan; Valheim), not the real ones.
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public partial class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;

    public int NameHash() => name.GetStableHashCode();

    public virtual string GetTooltipString() => m_tooltip;

    public virtual void ModifyMaxCarryWeight(float baseLimit, ref float limit) { }

    public virtual void ModifyDamageMods(ref HitData.DamageModifiers modifiers) { }
}

public partial class SE_Stats : StatusEffect
{
    public float m_speedModifier, m_addMaxCarryWeight, m_staggerModifier;
    public float m_runStaminaDrainModifier, m_jumpStaminaUseModifier, m_attackStaminaUseModifier, m_blockStaminaUseModifier,
        m_dodgeStaminaUseModifier, m_swimStaminaUseModifier, m_sneakStaminaUseModifier, m_homeItemStaminaUseModifier;
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override string GetTooltipString()
    {
        var sb = new StringBuilder(m_tooltip.Length > 0 ? m_tooltip + "\n" : "");
        Line(sb, "$se_runstamina", m_runStaminaDrainModifier);
        Line(sb, "$se_jumpstamina", m_jumpStaminaUseModifier);
        Line(sb, "$se_attackstamina", m_attackStaminaUseModifier);
        Line(sb, "$se_blockstamina", m_blockStaminaUseModifier);
        Line(sb, "$se_dodgestamina", m_dodgeStaminaUseModifier);
        Line(sb, "$se_swimstamina", m_swimStaminaUseModifier);
        Line(sb, "$se_sneakstamina", m_sneakStaminaUseModifier);
        Line(sb, "$base_item_modifier_homeitem", m_homeItemStaminaUseModifier);
        Line(sb, "$item_movement_modifier", m_speedModifier);
        Line(sb, "$se_staggermodifier", m_staggerModifier);
        if (m_addMaxCarryWeight != 0f) sb.Append("$se_max_carryweight: <color=orange>+" + m_addMaxCarryWeight.ToString("0", CultureInfo.InvariantCulture) + "</color>\n");
        sb.Append(GetDamageModifiersTooltipString(m_mods));
        return sb.ToString();
    }

    private static void Line(StringBuilder sb, string label, float value)
    {
        if (value != 0f) sb.Append(label + ": <color=orange>" + (value > 0f ? "+" : "") + (value * 100f).ToString("0", CultureInfo.InvariantCulture) + "%</color>\n");
    }

    public static string GetDamageModifiersTooltipString(List<HitData.DamageModPair> mods)
    {
        if (mods == null || mods.Count == 0) return "";
        var sb = new StringBuilder();
        foreach (HitData.DamageModPair mod in mods)
        {
            if (mod.m_modifier == HitData.DamageModifier.Ignore || mod.m_modifier == HitData.DamageModifier.Normal) continue;
            sb.Append("\n$inventory_dmgmod_" + mod.m_modifier.ToString().ToLowerInvariant() + " <color=orange>$inventory_" + mod.m_type.ToString().ToLowerInvariant() + "</color>");
        }
        return sb.ToString();
    }

    public override void ModifyMaxCarryWeight(float baseLimit, ref float limit) => limit += m_addMaxCarryWeight;

    public override void ModifyDamageMods(ref HitData.DamageModifiers modifiers) => modifiers.Apply(m_mods);
}

public partial class SEMan
{
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public void AddStatusEffect(StatusEffect statusEffect)
    {
        // This stub stores the very instance it is given and never sets it up for the character.
        // The game's SEMan adds a clone that is set up for its character.
        if (statusEffect != null && !HaveStatusEffect(statusEffect.NameHash())) m_statusEffects.Add(statusEffect);
    }

    /// <summary>
    /// Removal here only drops the entries from the list; the game's SEMan also stops the effect
    /// first.
    /// </summary>
    public bool RemoveStatusEffect(int nameHash) => m_statusEffects.RemoveAll(se => se.NameHash() == nameHash) > 0;

    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.Find(se => se.NameHash() == nameHash);

    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;

    public void ModifyMaxCarryWeight(float baseLimit, ref float limit)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyMaxCarryWeight(baseLimit, ref limit);
    }

    public void ApplyDamageMods(ref HitData.DamageModifiers mods)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyDamageMods(ref mods);
    }
}

// Stand-in for the game's Attack class (Valheim), not the real one.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

[Serializable]
public partial class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }

    public AttackType m_attackType = AttackType.Horizontal;
    public string m_attackAnimation = "";
    public int m_attackChainLevels;
    public float m_attackRange = 1.5f, m_attackAngle = 90f, m_attackStamina = 20f, m_damageMultiplier = 1f, m_staggerMultiplier = 1f;
    public EffectList m_hitEffect = new EffectList(), m_hitTerrainEffect = new EffectList(), m_startEffect = new EffectList(),
        m_triggerEffect = new EffectList(), m_trailStartEffect = new EffectList();

    // Plain timing in place of the animation: the hit lands at TriggerTime, the swing ends at EndTime.
    private const float TriggerTime = 0.4f, EndTime = 0.9f;
    private Humanoid m_character;
    private ItemDrop.ItemData m_weapon;
    private Character m_target;
    private float m_time;
    private bool m_triggered;

    public Attack Clone() => (Attack)MemberwiseClone();

    /// <summary>
    /// This always returns true and takes no stamina, while the game's Attack.Start refuses a swing
    /// when the attacker lacks the stamina for it; animEvent only has its speed set to 1.
    /// </summary>
    internal bool Start(Humanoid character, ItemDrop.ItemData weapon, Character target, CharacterAnimEvent animEvent)
    {
        m_character = character;
        m_weapon = weapon;
        m_target = target;
        m_time = 0f;
        m_triggered = false;
        if (animEvent != null) animEvent.Speed(1f);
        return true;
    }

    // False once the swing is over.
    internal bool Update(float dt)
    {
        m_time += dt;
        if (!m_triggered && m_time >= TriggerTime)
        {
            m_triggered = true;
            // Projectile and TriggerProjectile attacks land nothing in this stub, where the game
            // would launch a projectile.
            if (m_character != null && !m_character.IsDead() && m_attackType != AttackType.Projectile
                && m_attackType != AttackType.TriggerProjectile) DoMeleeAttack();
        }
        return m_time < EndTime;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private float GetLevelDamageFactor() => 1f + Mathf.Max(0, m_character.GetLevel() - 1) * 0.5f;

    // Plain sweep without physics: every enemy and destructible in reach in front of the attacker takes one hit.
    private void DoMeleeAttack()
    {
        Transform me = m_character.transform;
        float reach = Mathf.Max(m_attackRange, m_weapon.m_shared.m_aiAttackRange) + 1f;
        var hit = new HashSet<GameObject>();
        foreach (Character c in Character.GetAllCharacters().ToArray())
        {
            if (c == null || c == m_character || c.IsDead() || !BaseAI.IsEnemy(m_character, c)) continue;
            if (c == m_target || InReach(me, c.transform, reach, out _)) Hit(c.gameObject, c.transform.position, c.Damage, hit);
        }
        foreach (MonoBehaviour mb in Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
        {
            if (mb is Character || !(mb is IDestructible d) || mb.transform.IsChildOf(me)) continue;
            if (InReach(me, mb.transform, reach, out Vector3 point)) Hit(mb.gameObject, point, d.Damage, hit);
        }
    }

    private bool InReach(Transform me, Transform other, float reach, out Vector3 point)
    {
        point = other.position;
        foreach (Collider col in other.GetComponentsInChildren<Collider>())
        {
            Vector3 p = col.ClosestPoint(me.position);
            if (Flat(p - me.position).magnitude < Flat(point - me.position).magnitude) point = p;
        }
        Vector3 to = Flat(point - me.position);
        return to.magnitude <= reach && (to.magnitude < 0.5f || Vector3.Angle(Flat(me.forward), to) <= m_attackAngle * 0.5f);
    }

    private static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);

    private void Hit(GameObject go, Vector3 point, Action<HitData> damage, HashSet<GameObject> done)
    {
        if (!done.Add(go)) return;
        HitData.DamageTypes dealt = m_weapon.GetDamage();
        dealt.Modify(m_damageMultiplier * GetLevelDamageFactor());
        var data = new HitData
        {
            m_damage = dealt,
            m_point = point,
            m_dir = (point - m_character.transform.position).normalized,
            m_toolTier = (short)m_weapon.m_shared.m_toolTier,
            m_hitType = m_character.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit,
            m_staggerMultiplier = m_staggerMultiplier
        };
        data.SetAttacker(m_character);
        damage(data);
    }
}

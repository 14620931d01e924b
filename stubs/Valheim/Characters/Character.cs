// Stand-in for the game's Character class (Valheim), not the real one.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss }

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public float m_health = 10f;
    public float m_walkSpeed = 1.6f, m_speed = 2f, m_runSpeed = 4f;
    public float m_swimSpeed = 2f, m_swimDepth = 1.5f, m_swimAcceleration = 0.05f, m_swimTurnSpeed = 100f;
    public float m_staggerDamageFactor = 0.4f;
    public HitData.DamageModifiers m_damageModifiers;
    public Action m_onDeath;

    protected ZNetView m_nview;
    protected SEMan m_seman = new SEMan();
    protected CharacterAnimEvent m_animEvent;
    protected CapsuleCollider m_collider;
    protected Vector3 m_moveDir, m_lookDir, m_currentVel;
    protected bool m_run, m_swimming, m_dead;
    private float m_maxAirAltitude;
    private float m_staggerDamage, m_staggerTimer;

    public static List<Character> GetAllCharacters() => s_characters;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_animEvent = GetComponentInChildren<CharacterAnimEvent>();
        m_collider = GetComponent<CapsuleCollider>();
        m_lookDir = transform.forward;
        m_maxAirAltitude = transform.position.y;
        s_characters.Add(this);
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner() && m_nview.GetZDO().GetFloat(ZDOVars.s_maxHealth, 0f) <= 0f)
            SetupMaxHealth();
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    protected virtual void FixedUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || IsDead()) return;
        float dt = Time.fixedDeltaTime;
        if (m_staggerTimer > 0f) m_staggerTimer -= dt;
        if (m_nview.IsOwner())
        {
            UpdateHeatDamage(dt);
            UpdateMotion(dt);
        }
        if (m_animEvent != null) m_animEvent.CustomFixedUpdate();
    }

    // Plain motion: straight along the move direction, on the ground (or floating at swim depth in water).
    private void UpdateMotion(float dt)
    {
        if (this is Player player && player.IsAttached()) return;
        Vector3 pos = transform.position;
        float liquid = GetLiquidLevel();
        float ground = pos.y;
        if (ZoneSystem.instance != null) ZoneSystem.instance.GetGroundHeight(pos, out ground);
        m_swimming = liquid - ground > m_swimDepth;
        if (m_swimming) UpdateSwimming(dt);
        else UpdateWalking(dt);
        pos = transform.position + m_currentVel * dt;
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(pos, out ground)) pos.y = ground;
        if (m_swimming) pos.y = Mathf.Max(pos.y, liquid - m_swimDepth);
        transform.position = pos;
        m_maxAirAltitude = pos.y;
        if (m_lookDir.sqrMagnitude > 0.0001f)
        {
            Vector3 flat = new Vector3(m_lookDir.x, 0f, m_lookDir.z);
            if (flat.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(flat.normalized);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateSwimming(float dt) => m_currentVel = m_moveDir * m_swimSpeed;

    private void UpdateWalking(float dt)
    {
        float speed = m_run ? m_runSpeed : m_speed;
        m_currentVel = CanMove() ? m_moveDir * speed : Vector3.zero;
    }

    // No lava in the stand-in world, so there is no heat to take.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateHeatDamage(float dt) { }

    public virtual bool IsPlayer() => false;

    public Faction GetFaction() => IsTamed() ? Faction.Players : m_faction;

    public bool IsTamed() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_tamed, false);

    public void SetTamed(bool tamed)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_tamed, tamed);
    }

    public virtual bool IsDead() => m_dead;

    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, GetMaxHealth()) : GetMaxHealth();

    public void SetHealth(float health)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_health, Mathf.Clamp(health, 0f, GetMaxHealth()));
    }

    /// <summary>
    /// showText is ignored here, while the game shows the healed amount as floating text.
    /// </summary>
    public void Heal(float hp, bool showText = true)
    {
        if (hp > 0f && !IsDead()) SetHealth(Mathf.Min(GetHealth() + hp, GetMaxHealth()));
    }

    public float GetHealthPercentage() => GetHealth() / GetMaxHealth();

    public float GetMaxHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_maxHealth, GetMaxHealthBase()) : GetMaxHealthBase();

    public void SetMaxHealth(float health)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_maxHealth, health);
        if (GetHealth() > health) SetHealth(health);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetMaxHealthBase() => m_health;

    // Each star adds the base health once more, as the game scales creature health by level.
    private void SetupMaxHealth() => SetMaxHealth(GetMaxHealthBase() * GetLevel());

    public int GetLevel() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_level, 1) : 1;

    public void SetLevel(int level)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_level, Mathf.Max(1, level));
        SetupMaxHealth();
        SetHealth(GetMaxHealth());
    }

    public virtual string GetHoverName() => Localization.instance.Localize(m_name);

    public SEMan GetSEMan() => m_seman;

    public virtual bool InAttack() => false;

    public bool IsStaggering() => m_staggerTimer > 0f;

    /// <summary>
    /// This is true whenever the character is not swimming, while the game tracks actual ground
    /// contact.
    /// </summary>
    public bool IsOnGround() => !m_swimming;

    public bool IsSwimming() => m_swimming;

    public bool InLava() => false;

    public float GetLiquidLevel() => Floating.GetLiquidLevel(transform.position, 1f, LiquidType.All);

    public bool IsRunning() => m_run && m_moveDir.sqrMagnitude > 0f;

    public virtual bool IsEncumbered() => false;

    public bool CanMove() => !IsStaggering() && !IsDead();

    public Vector3 GetVelocity() => m_currentVel;

    public Vector3 GetMoveDir() => m_moveDir;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;

    public void SetRun(bool run) => m_run = run;

    public void SetLookDir(Vector3 dir, float transitionTime = 0f)
    {
        if (dir.sqrMagnitude > 0.0001f) m_lookDir = dir.normalized;
    }

    public Vector3 GetLookDir() => m_lookDir;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetTopPoint() => m_collider != null
        ? new Vector3(transform.position.x, m_collider.bounds.max.y, transform.position.z)
        : transform.position + Vector3.up * 2f;

    public float GetRadius() => m_collider != null ? m_collider.radius : 0.5f;

    /// <summary>
    /// The eye point is a fixed 1.6 units above the feet, while the game reads it from an eye
    /// transform.
    /// </summary>
    public Vector3 GetEyePoint() => transform.position + Vector3.up * 1.6f;

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool toChat = false) { }

    /// <summary>
    /// This calls RPC_Damage directly on this client with sender 0, while the game sends it as a
    /// network call to the owner.
    /// </summary>
    public void Damage(HitData hit)
    {
        if (m_nview != null && m_nview.IsValid()) RPC_Damage(0L, hit);
    }

    public void RPC_Damage(long sender, HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || IsDead() || GetHealth() <= 0f) return;
        hit.m_damage.ApplyResistance(GetDamageModifiers());
        if (this is Player player) hit.m_damage.ApplyArmor(player.GetBodyArmor());
        ApplyDamage(hit, true, true);
    }

    /// <summary>
    /// showDamageText, triggerEffects and mod are ignored here, while the game uses them to show
    /// damage text and play hit effects.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (IsDead() || !m_nview.IsValid() || this is Player player && player.InGodMode()) return;
        float total = hit.GetTotalDamage();
        if (total <= 0.1f) return;
        SetHealth(GetHealth() - total);
        AddStaggerDamage(total * hit.m_staggerMultiplier, hit.m_dir);
        if (GetHealth() <= 0f) OnDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected bool AddStaggerDamage(float damage, Vector3 forceDirection)
    {
        if (m_staggerDamageFactor <= 0f) return false;
        m_staggerDamage += damage;
        if (m_staggerDamage < m_staggerDamageFactor * GetMaxHealth()) return false;
        m_staggerDamage = 0f;
        m_staggerTimer = 1f;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public HitData.DamageModifiers GetDamageModifiers(WeakSpot weakspot = null)
    {
        HitData.DamageModifiers mods = m_damageModifiers;
        ApplyArmorDamageMods(ref mods);
        m_seman.ApplyDamageMods(ref mods);
        return mods;
    }

    protected virtual void ApplyArmorDamageMods(ref HitData.DamageModifiers mods) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnDeath()
    {
        m_dead = true;
        m_onDeath?.Invoke();
        // Death here only marks the character and removes non-player objects, with no loot or
        // death effects as in the game.
        if (!IsPlayer() && ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
    }
}

public partial class WeakSpot : MonoBehaviour
{
}

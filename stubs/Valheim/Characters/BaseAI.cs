// Stand-in for the game's BaseAI class (Valheim), not the real one.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class BaseAI : MonoBehaviour
{
    public Pathfinding.AgentType m_pathAgentType = Pathfinding.AgentType.Humanoid;
    public EffectList m_idleSound = new EffectList();
    public float m_viewRange = 30f;

    protected Character m_character;
    protected ZNetView m_nview;
    protected bool m_alerted;
    private float m_spawnTime;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        m_spawnTime = Time.time;
    }

    protected virtual void FixedUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_character == null || m_character.IsDead()) return;
        UpdateAI(Time.fixedDeltaTime);
    }

    protected virtual bool UpdateAI(float dt) => true;

    /// <summary>
    /// Counts from this component's Awake using Time.time, so the count restarts each time the
    /// object is loaded again; the game keeps the spawn time in the ZDO and measures it against
    /// network time.
    /// </summary>
    public TimeSpan GetTimeSinceSpawned() => TimeSpan.FromSeconds(Time.time - m_spawnTime);

    // Straight line toward the point (no path finding): true once within dist.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        Vector3 to = point - transform.position;
        to.y = 0f;
        if (to.magnitude <= Mathf.Max(dist, 0.1f))
        {
            StopMoving();
            return true;
        }
        MoveTowards(to.normalized, run);
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void MoveTowards(Vector3 dir, bool run)
    {
        dir.y = 0f;
        m_character.SetRun(run);
        m_character.SetMoveDir(dir.normalized);
        LookTowards(dir);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StopMoving() => m_character.SetMoveDir(Vector3.zero);

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void LookAt(Vector3 point) => LookTowards(point - m_character.GetEyePoint());

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void LookTowards(Vector3 dir) => m_character.SetLookDir(dir);

    public bool IsLookingAt(Vector3 point, float minAngle, bool inverted = false)
    {
        Vector3 to = point - transform.position;
        to.y = 0f;
        Vector3 forward = transform.forward;
        forward.y = 0f;
        if (to.sqrMagnitude < 0.0001f) return true;
        return (Vector3.Angle(inverted ? -forward : forward, to) < minAngle);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void Follow(GameObject go, float dt)
    {
        float distance = Vector3.Distance(go.transform.position, transform.position);
        if (distance < 3f) StopMoving();
        else MoveTo(dt, go.transform.position, 0f, distance > 10f);
    }

    public void SetPatrolPoint() => SetPatrolPoint(transform.position);

    private void SetPatrolPoint(Vector3 point)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_patrol, true);
        m_nview.GetZDO().Set(ZDOVars.s_patrolPoint, point);
    }

    protected bool GetPatrolPoint(out Vector3 point)
    {
        point = Vector3.zero;
        if (m_nview == null || !m_nview.IsValid() || !m_nview.GetZDO().GetBool(ZDOVars.s_patrol, false)) return false;
        point = m_nview.GetZDO().GetVec3(ZDOVars.s_patrolPoint, transform.position);
        return true;
    }

    public void Alert() => m_alerted = true;

    public bool IsAlerted() => m_alerted;

    // Creatures in the stand-in never sleep.
    public bool IsSleeping() => false;

    /// <summary>
    /// Here any two different characters whose factions differ count as enemies, and tameness is
    /// ignored; the game also checks whether either side is tamed and lets some faction pairs stay
    /// neutral.
    /// </summary>
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        return a.GetFaction() != b.GetFaction();
    }
}

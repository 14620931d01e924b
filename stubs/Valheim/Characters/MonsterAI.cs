// Stand-in for the game's MonsterAI class (Valheim), not the real one.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class MonsterAI : BaseAI
{
    private Character m_targetCreature;
    private GameObject m_follow;
    private float m_updateTargetTimer;

    public GameObject GetFollowTarget() => m_follow;

    public void SetFollowTarget(GameObject go) => m_follow = go;

    public Character GetTargetCreature() => m_targetCreature;

    private void SetTarget(Character attacker)
    {
        if (attacker != null && !attacker.IsDead()) m_targetCreature = attacker;
    }

    internal void MakeTame()
    {
        m_targetCreature = null;
        m_alerted = false;
    }

    // Plain AI: hunt the target (nearest enemy in view range), else follow, else walk back to the patrol point.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override bool UpdateAI(float dt)
    {
        if (m_targetCreature != null && (m_targetCreature.IsDead() || !IsEnemy(m_character, m_targetCreature))) m_targetCreature = null;
        m_updateTargetTimer -= dt;
        if (m_updateTargetTimer <= 0f)
        {
            m_updateTargetTimer = 2f;
            if (m_targetCreature == null) m_targetCreature = FindEnemy();
        }
        if (m_targetCreature != null)
        {
            Humanoid humanoid = m_character as Humanoid;
            ItemDrop.ItemData weapon = humanoid != null ? humanoid.GetCurrentWeapon() : null;
            float range = weapon != null ? weapon.m_shared.m_aiAttackRange : 2f;
            if (MoveTo(dt, m_targetCreature.transform.position, range, true))
            {
                LookAt(m_targetCreature.transform.position);
                if (humanoid != null && IsLookingAt(m_targetCreature.transform.position, 20f)) humanoid.StartAttack(m_targetCreature, false);
            }
            return true;
        }
        if (m_follow != null)
        {
            Follow(m_follow, dt);
            return true;
        }
        if (GetPatrolPoint(out Vector3 point)) MoveTo(dt, point, 2f, false);
        else StopMoving();
        return true;
    }

    /// <summary>
    /// Picks the nearest living enemy within m_viewRange by distance alone, with no sight or
    /// hearing check as the game makes.
    /// </summary>
    private Character FindEnemy()
    {
        Character best = null;
        float bestDistance = m_viewRange;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || c.IsDead() || !IsEnemy(m_character, c)) continue;
            float d = Vector3.Distance(c.transform.position, transform.position);
            if (d < bestDistance)
            {
                best = c;
                bestDistance = d;
            }
        }
        return best;
    }
}

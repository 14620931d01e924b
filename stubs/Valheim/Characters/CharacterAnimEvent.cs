// Stand-in for the game's CharacterAnimEvent class (Valheim), not the real one.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class CharacterAnimEvent : MonoBehaviour
{
    private Character m_character;
    private Animator m_animator;

    private void Awake()
    {
        m_character = GetComponentInParent<Character>();
        m_animator = GetComponent<Animator>();
    }

    // Called by the character every physics step; the stand-in has no animation work of its own here.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate() { }

    // The attack clips' speed event.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Speed(float speedScale)
    {
        if (m_animator != null) m_animator.speed = speedScale;
    }
}

// Stand-in for the game's Tameable class (Valheim), not the real one.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Tameable : MonoBehaviour, Interactable, Hoverable
{
    private const float m_tameDeltaTime = 3f;

    public float m_fedDuration = 30f, m_tamingTime = 1800f;
    public bool m_startsTamed, m_commandable;
    public EffectList m_tamedEffect = new EffectList(), m_sootheEffect = new EffectList(), m_petEffect = new EffectList(),
        m_unSummonEffect = new EffectList();

    private Character m_character;
    private MonsterAI m_monsterAI;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_monsterAI = GetComponent<MonsterAI>();
        if (m_character != null) m_character.m_onDeath += OnDeath;
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_startsTamed && m_character != null) m_character.SetTamed(true);
        InvokeRepeating(nameof(TamingUpdate), 3f, m_tameDeltaTime);
    }

    public bool IsTamed() => m_character != null && m_character.IsTamed();

    // Nothing feeds creatures in the stand-in, so a creature is always hungry and the game's own countdown waits.
    private bool IsHungry() => true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void TamingUpdate()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner() || IsTamed() || IsHungry()) return;
        m_nview.GetZDO().Set(ZDOVars.s_tameTimeLeft, GetRemainingTime() - m_tameDeltaTime);
        if (GetRemainingTime() <= 0f) Tame();
    }

    private float GetRemainingTime() => m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_tameTimeLeft, m_tamingTime) : 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Tame()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner() || m_character == null || IsTamed()) return;
        if (m_monsterAI != null) m_monsterAI.MakeTame();
        // No m_tamedEffect is created in this stub, unlike the game's Tameable, which plays it
        // when a creature is tamed.
        m_character.SetTamed(true);
        foreach (Player player in Player.GetAllPlayers())
            if (Vector3.Distance(player.transform.position, transform.position) < 30f)
                player.Message(MessageHud.MessageType.Center, m_character.m_name + " $hud_tamedone");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetStatusString()
    {
        if (IsHungry()) return "$hud_tamehungry";
        return IsTamed() ? "$hud_tamehappy" : "$hud_tameinprogress";
    }

    public string GetName() => Localization.instance.Localize(m_character.m_name);

    public string GetHoverName()
    {
        string text = IsTamed() ? GetText() : "";
        return text.Length > 0 ? text : GetName();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        if (m_nview == null || !m_nview.IsValid() || m_character == null) return "";
        if (!IsTamed())
        {
            int percent = Mathf.RoundToInt((1f - Mathf.Clamp01(GetRemainingTime() / m_tamingTime)) * 100f);
            return GetName() + Localization.instance.Localize(" ( $hud_tameness " + percent + "%, " + GetStatusString() + " )");
        }
        string use = m_commandable ? (m_monsterAI != null && m_monsterAI.GetFollowTarget() != null ? "$hud_tamestay" : "$hud_tamefollow") : "$hud_pet";
        return GetName() + Localization.instance.Localize(" ( $hud_tame, " + GetStatusString() + " )"
            + "\n[<color=yellow><b>$KEY_Use</b></color>] " + use
            + "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] $hud_rename");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // This stub refuses the alternate use, even though the hover text offers renaming, and it
        // plays no pet effect. The game's Tameable opens the rename prompt on alternate use and
        // plays m_petEffect when the creature is petted.
        if (m_nview == null || !m_nview.IsValid() || hold || alt || !IsTamed()) return false;
        if (m_commandable) Command(user);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    /// <summary>
    /// This stub runs the handler locally with sender 0; the game's Tameable sends the command as a
    /// network message instead.
    /// </summary>
    public void Command(Humanoid user, bool message = true) => RPC_Command(0L, user, message);

    // Toggles follow and stay, as the owner's copy of the game's command message does.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Command(long sender, Humanoid user, bool message)
    {
        if (m_monsterAI == null || user == null || !m_nview.IsValid()) return;
        if (m_monsterAI.GetFollowTarget() == user.gameObject)
        {
            m_monsterAI.SetFollowTarget(null);
            m_monsterAI.SetPatrolPoint();
            if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_follow, "");
            if (message) user.Message(MessageHud.MessageType.Center, GetHoverName() + " $hud_tamestay");
        }
        else
        {
            m_monsterAI.SetFollowTarget(user.gameObject);
            if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_follow, user is Player player ? player.GetPlayerName() : "");
            if (message) user.Message(MessageHud.MessageType.Center, GetHoverName() + " $hud_tamefollow");
        }
    }

    public string GetText() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_tamedName, "") : "";

    public void SetText(string text)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_tamedName, text);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDeath() { }

    // Kills the creature through the ordinary damage path.
    public void Die()
    {
        if (m_character == null) return;
        var hit = new HitData();
        hit.m_damage.m_damage = 1E+10f;
        m_character.Damage(hit);
    }
}

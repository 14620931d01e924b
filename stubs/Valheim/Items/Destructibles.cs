// Stand-in for the game's damageable world objects (WearNTear, TreeBase, TreeLog, MineRock, MineRock5, Destructible, DropTable...; Valheim), not the real ones.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface IDestructible
{
    void Damage(HitData hit);
}

// Health kept in the ZDO (ZDOVars.s_health, full health when unset), as the game keeps it; objects without a view keep it here.
internal static class ObjectHealth
{
    private static readonly Dictionary<int, float> Local = new Dictionary<int, float>();

    internal static float Get(Component c, float full)
    {
        var view = c.GetComponent<ZNetView>();
        if (view != null && view.IsValid()) return view.GetZDO().GetFloat(ZDOVars.s_health, full);
        return Local.TryGetValue(c.GetInstanceID(), out var h) ? h : full;
    }

    // Lowers the health by damage; true when it reached 0.
    internal static bool Lower(Component c, float full, float damage)
    {
        if (damage <= 0f) return false;
        float health = Get(c, full) - damage;
        var view = c.GetComponent<ZNetView>();
        if (view != null && view.IsValid()) view.GetZDO().Set(ZDOVars.s_health, health);
        else Local[c.GetInstanceID()] = health;
        return health <= 0f;
    }

    internal static void Remove(GameObject go)
    {
        var view = go.GetComponent<ZNetView>();
        if (view != null && view.IsValid() && ZNetScene.instance != null) ZNetScene.instance.Destroy(go);
        else UnityEngine.Object.Destroy(go);
    }

    internal static void Spawn(GameObject prefab, Transform at)
    {
        if (prefab != null) UnityEngine.Object.Instantiate(prefab, at.position, at.rotation);
    }
}

[Serializable]
public partial class DropTable
{
    [Serializable]
    public partial struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
    }

    public List<DropData> m_drops = new List<DropData>();

    // Every entry drops once, with its smallest stack (at least 1).
    public void DropItems(Vector3 position)
    {
        int n = 0;
        foreach (var d in m_drops)
        {
            if (d.m_item == null) continue;
            var go = UnityEngine.Object.Instantiate(d.m_item, position + new Vector3(0.3f * n++, 0.5f, 0f), Quaternion.identity);
            var drop = go.GetComponent<ItemDrop>();
            if (drop != null) drop.m_itemData.m_stack = Mathf.Max(1, d.m_stackMin);
        }
    }
}

public partial class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();

    public void OnDestroyed() => m_dropWhenDestroyed.DropItems(transform.position);
}

public partial class HoverText : MonoBehaviour, Hoverable
{
    public string m_text = "";

    public string GetHoverText() => m_text;

    public string GetHoverName() => m_text;
}

public partial class WearNTear : MonoBehaviour, IDestructible
{
    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
    public bool m_noRoofWear = true;
    public bool m_noSupportWear = true;
    public float m_health = 100f;
    public int m_minToolTier;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { }

    public float GetHealthPercentage() => m_health <= 0f ? 0f : Mathf.Clamp01(ObjectHealth.Get(this, m_health) / m_health);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) => RPC_Damage(0L, hit);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (hit.m_toolTier < m_minToolTier) return;
        if (ObjectHealth.Lower(this, m_health, hit.m_damage.GetTotalDamage())) ObjectHealth.Remove(gameObject);
    }
}

public partial class TreeBase : MonoBehaviour, IDestructible
{
    public float m_health = 100f;
    public int m_minToolTier;
    public DropTable m_dropWhenDestroyed = new DropTable();
    public GameObject m_logPrefab;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) => RPC_Damage(0L, hit);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (hit.m_toolTier < m_minToolTier || !ObjectHealth.Lower(this, m_health, hit.m_damage.m_chop)) return;
        ObjectHealth.Spawn(m_logPrefab, transform);
        m_dropWhenDestroyed.DropItems(transform.position);
        ObjectHealth.Remove(gameObject);
    }
}

public partial class TreeLog : MonoBehaviour, IDestructible
{
    public float m_health = 60f;
    public int m_minToolTier;
    public DropTable m_dropWhenDestroyed = new DropTable();
    public GameObject m_subLogPrefab;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (hit.m_toolTier < m_minToolTier || !ObjectHealth.Lower(this, m_health, hit.m_damage.m_chop)) return;
        ObjectHealth.Spawn(m_subLogPrefab, transform);
        m_dropWhenDestroyed.DropItems(transform.position);
        ObjectHealth.Remove(gameObject);
    }
}

public partial class MineRock : MonoBehaviour, IDestructible
{
    public string m_name = "";
    public float m_health = 2f;
    public int m_minToolTier;
    public DropTable m_dropItems = new DropTable();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (hit.m_toolTier < m_minToolTier || !ObjectHealth.Lower(this, m_health, hit.m_damage.m_pickaxe)) return;
        m_dropItems.DropItems(transform.position);
        ObjectHealth.Remove(gameObject);
    }
}

// Each child collider is one hit area with its own health; the rock goes when all areas are broken.
public partial class MineRock5 : MonoBehaviour, IDestructible
{
    /// <summary>
    /// Area health lives only in this object, so unlike the game's MineRock5 it is not kept in the
    /// ZDO and every new instance starts with all areas at full health.
    /// </summary>
    private class HitArea
    {
        public Collider m_collider;
        public float m_health;
    }

    public string m_name = "";
    public float m_health = 2f;
    public int m_minToolTier;
    public DropTable m_dropItems = new DropTable();
    private List<HitArea> m_hitAreas = new List<HitArea>();

    private void Awake()
    {
        foreach (var c in GetComponentsInChildren<Collider>(true))
            m_hitAreas.Add(new HitArea { m_collider = c, m_health = m_health });
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (hit.m_toolTier < m_minToolTier || hit.m_damage.m_pickaxe <= 0f) return;
        HitArea area = null;
        foreach (var a in m_hitAreas)
            if (a.m_health > 0f && (area == null || (a.m_collider.transform.position - hit.m_point).sqrMagnitude
                                    < (area.m_collider.transform.position - hit.m_point).sqrMagnitude)) area = a;
        if (area == null) return;
        area.m_health -= hit.m_damage.m_pickaxe;
        if (area.m_health > 0f) return;
        area.m_collider.enabled = false;
        m_dropItems.DropItems(area.m_collider.transform.position);
        if (m_hitAreas.TrueForAll(a => a.m_health <= 0f)) ObjectHealth.Remove(gameObject);
    }
}

public partial class Destructible : MonoBehaviour, IDestructible
{
    public float m_health = 1f;
    public int m_minToolTier;
    public GameObject m_spawnWhenDestroyed;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (hit.m_toolTier < m_minToolTier || !ObjectHealth.Lower(this, m_health, hit.m_damage.GetTotalDamage())) return;
        ObjectHealth.Spawn(m_spawnWhenDestroyed, transform);
        GetComponent<DropOnDestroyed>()?.OnDestroyed();
        ObjectHealth.Remove(gameObject);
    }
}

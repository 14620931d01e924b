// Stand-in for the game's Container class (Valheim), not the real one: the inventory is kept in the ZDO.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Container : MonoBehaviour, Hoverable, Interactable
{
    public enum PrivacySetting { Private, Group, Public }

    private static readonly int ItemsKey = "items".GetStableHashCode();

    public string m_name = "Container";
    public Sprite m_bkg;
    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone;
    public bool m_autoDestroyEmpty;
    public EffectList m_openEffects = new EffectList();
    public EffectList m_closeEffects = new EffectList();
    public ZNetView m_rootObjectOverride;

    private ZNetView m_nview;
    private Inventory m_inventory;
    private uint m_lastRevision = uint.MaxValue;
    private bool m_loading;
    private bool m_inUse;

    private void Awake()
    {
        m_nview = m_rootObjectOverride != null ? m_rootObjectOverride : GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        m_inventory.m_onChanged = OnContainerChanged;
        if (m_nview != null && m_nview.IsValid()) Load();
    }

    private void Update() => CheckForChanges();

    private void CheckForChanges()
    {
        if (m_nview != null && m_nview.IsValid()) Load();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool Load()
    {
        var zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo == null || zdo.DataRevision == m_lastRevision) return false;
        m_lastRevision = zdo.DataRevision;
        var data = zdo.GetByteArray(ItemsKey);
        m_loading = true;
        try
        {
            if (data != null && data.Length != 0) m_inventory.Load(new ZPackage(data));
            else m_inventory.RemoveAll();
        }
        finally { m_loading = false; }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Save()
    {
        var zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo == null) return;
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        zdo.Set(ItemsKey, pkg.GetArray());
        m_lastRevision = zdo.DataRevision;
    }

    private void OnContainerChanged()
    {
        if (!m_loading && m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) Save();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInUse(bool inUse)
    {
        if (m_inUse == inUse) return;
        m_inUse = inUse;
        if (!inUse) Save();
    }

    public bool IsInUse() => m_inUse;

    public Inventory GetInventory() => m_inventory;

    public string GetHoverText() => m_name;

    public string GetHoverName() => m_name;

    /// <summary>
    /// Unlike the game's Container, this stub never checks m_privacy or m_checkGuardStone, plays no
    /// m_openEffects or m_closeEffects and opens no inventory window: it only reloads the items and
    /// marks the container in use.
    /// </summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        if (m_inUse)
        {
            user?.Message(MessageHud.MessageType.Center, "$msg_inuse");
            return false;
        }
        Load();
        SetInUse(true);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

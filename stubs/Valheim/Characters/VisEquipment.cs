// Stand-in for the game's VisEquipment class (Valheim), not the real one.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class VisEquipment : MonoBehaviour
{
    public SkinnedMeshRenderer m_bodyModel;

    private string m_helmetItem = "", m_chestItem = "", m_legItem = "", m_utilityItem = "";
    private int m_currentHelmetItemHash, m_currentChestItemHash, m_currentLegItemHash, m_currentUtilityItemHash, m_currentBeltItemHash;

    /// <summary>
    /// These setters only store the name, and UpdateEquipmentVisuals only turns it into a hash; the
    /// game's VisEquipment also writes the item hash into the object's ZDO when it owns it, which
    /// this stub never does.
    /// </summary>
    public void SetHelmetItem(string name) => m_helmetItem = name;

    public void SetChestItem(string name) => m_chestItem = name;

    public void SetLegItem(string name) => m_legItem = name;

    public void SetUtilityItem(string name) => m_utilityItem = name;

    // Plain: only the worn-item hashes are kept, nothing is attached or drawn.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateEquipmentVisuals()
    {
        m_currentHelmetItemHash = Hash(m_helmetItem);
        m_currentChestItemHash = Hash(m_chestItem);
        m_currentLegItemHash = Hash(m_legItem);
        SetUtilityEquipped(Hash(m_utilityItem));
    }

    private static int Hash(string name) => string.IsNullOrEmpty(name) ? 0 : name.GetStableHashCode();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SetUtilityEquipped(int hash)
    {
        if (m_currentUtilityItemHash == hash) return false;
        m_currentUtilityItemHash = hash;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SetBeltEqipped(int hash)
    {
        if (m_currentBeltItemHash == hash) return false;
        m_currentBeltItemHash = hash;
        return true;
    }
}

// Stand-in for the game's Piece, PieceTable and CraftingStation (Valheim), not the real ones.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, BuildingWorkbench, BuildingStonecutter, Furniture, All = 100 }

    public Sprite m_icon;
    public string m_name = "";
    public string m_description = "";
    public PieceCategory m_category;
    public bool m_groundOnly;
    public bool m_canBeRemoved = true;
    public bool m_canRotate = true;
    public Requirement[] m_resources = new Requirement[0];
    private long m_creator;

    private void Awake()
    {
        var view = GetComponent<ZNetView>();
        if (view != null && view.IsValid()) m_creator = view.GetZDO().GetLong(ZDOVars.s_creator, 0L);
    }

    public long GetCreator() => m_creator;

    public void SetCreator(long uid)
    {
        m_creator = uid;
        var view = GetComponent<ZNetView>();
        if (view != null && view.IsValid()) view.GetZDO().Set(ZDOVars.s_creator, uid);
    }

    public bool IsPlacedByPlayer() => GetCreator() != 0L;

    [Serializable]
    public partial class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
        public bool m_upgraderResource;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : m_amountPerLevel * (qualityLevel - 1);
    }
}

public partial class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public partial class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

// Stand-in for the game's EffectList, EffectArea, Sign and Ship (Valheim), not the real ones.
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public partial class EffectList
{
    [Serializable]
    public partial class EffectData
    {
        public GameObject m_prefab;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];
}

// An area is the sphere of its SphereCollider (the game uses its trigger collider).
public partial class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type { None = 0, Heat = 1, Fire = 2, PlayerBase = 4, NoMonsters = 32 }

    private static readonly List<EffectArea> s_allAreas = new List<EffectArea>();

    public Type m_type = Type.None;

    private void Awake() => s_allAreas.Add(this);

    private void OnDestroy() => s_allAreas.Remove(this);

    public static EffectArea IsPointInsideArea(Vector3 p, Type type, float radius = 0f)
    {
        foreach (var area in s_allAreas)
        {
            if (area == null || (area.m_type & type) == 0 || !area.isActiveAndEnabled) continue;
            var sphere = area.GetComponent<SphereCollider>();
            float r = sphere != null ? sphere.radius * area.transform.lossyScale.x : 0f;
            if ((area.transform.position - p).magnitude <= r + radius) return area;
        }
        return null;
    }
}

public partial class Sign : MonoBehaviour
{
}

public partial class Ship : MonoBehaviour
{
}

// Stand-in for the game's Player class (Valheim), not the real one.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Player : Humanoid
{
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }

    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    public float m_maxCarryWeight = 300f;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();

    private long m_playerID;
    private string m_playerName = "";
    private bool m_godMode;
    private readonly HashSet<string> m_knownRecipes = new HashSet<string>();
    private readonly HashSet<string> m_knownMaterial = new HashSet<string>();
    private readonly Dictionary<string, int> m_knownStations = new Dictionary<string, int>();
    private GameObject m_hovering;
    private IDoodadController m_doodadController;
    private bool m_attached;
    private Transform m_attachPoint;
    private Vector3 m_detachOffset;
    private float m_knownTimer;

    public static List<Player> GetAllPlayers() => s_players;

    protected override void Awake()
    {
        base.Awake();
        m_unarmedWeapon = new ItemDrop.ItemData();
        s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID;
        m_playerName = name;
    }

    public long GetPlayerID() => m_playerID;

    public string GetPlayerName() => m_playerName;

    public override string GetHoverName() => m_playerName;

    public override bool IsPlayer() => true;

    protected override void Update()
    {
        base.Update();
        if (this != m_localPlayer || IsDead()) return;
        if (m_attached && m_attachPoint != null) transform.position = m_attachPoint.position;
        if (m_doodadController != null)
        {
            if (m_doodadController.IsValid()) m_doodadController.ApplyControlls(m_moveDir, m_lookDir, m_run, false, false);
            else StopDoodadControl();
        }
        UpdateHover();
        m_knownTimer -= Time.deltaTime;
        if (m_knownTimer <= 0f)
        {
            m_knownTimer = 1f;
            foreach (ItemDrop.ItemData item in m_inventory.GetAllItems()) m_knownMaterial.Add(item.m_shared.m_name);
            UpdateKnownStations();
            UpdateKnownRecipesList();
        }
    }

    // Plain hover: the nearest hoverable within reach that the player looks at (no ray cast).
    private void UpdateHover()
    {
        m_hovering = null;
        float best = 30f;
        foreach (Character c in GetAllCharacters())
        {
            if (c == this || c == null) continue;
            Vector3 to = c.transform.position + Vector3.up - GetEyePoint();
            if (to.magnitude > 5f) continue;
            float angle = Vector3.Angle(m_lookDir, to);
            if (angle < best)
            {
                best = angle;
                m_hovering = c.gameObject;
            }
        }
    }

    public GameObject GetHoverObject() => m_hovering;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool toChat = false)
    {
        // A message to any player other than the local one is dropped in this stub; the game's
        // Player sends it over the network to that player's owner.
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    public void SetGodMode(bool godMode) => m_godMode = godMode;

    public bool InGodMode() => m_godMode;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        // This stub moves the player at once and always returns true. The game's Player only
        // starts a timed teleport here, and it returns false while a teleport or its cooldown is
        // still running.
        if (m_attached) AttachStop();
        transform.position = pos;
        transform.rotation = rot;
        m_lookDir = rot * Vector3.forward;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnDeath()
    {
        StopDoodadControl();
        if (m_attached) AttachStop();
        base.OnDeath();
    }

    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip,
        string attachAnimation, Vector3 detachOffset, Transform cameraPos = null)
    {
        m_attached = true;
        m_attachPoint = attachPoint;
        m_detachOffset = detachOffset;
        if (attachPoint != null) transform.position = attachPoint.position;
    }

    public void AttachStop()
    {
        if (!m_attached) return;
        m_attached = false;
        if (m_attachPoint != null) transform.position = m_attachPoint.position + m_detachOffset;
        m_attachPoint = null;
    }

    public bool IsAttached() => m_attached;

    public void StartDoodadControl(IDoodadController shipControl) => m_doodadController = shipControl;

    public void StopDoodadControl()
    {
        if (m_doodadController == null) return;
        IDoodadController controller = m_doodadController;
        m_doodadController = null;
        if (controller.IsValid()) controller.OnUseStop(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetBodyArmor()
    {
        float armor = 0f;
        foreach (ItemDrop.ItemData item in new[] { m_chestItem, m_legItem, m_helmetItem, m_shoulderItem })
            if (item != null) armor += item.GetArmor();
        return armor;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void ApplyArmorDamageMods(ref HitData.DamageModifiers mods)
    {
        foreach (ItemDrop.ItemData item in new[] { m_chestItem, m_legItem, m_helmetItem, m_shoulderItem })
            if (item != null) mods.Apply(item.m_shared.m_damageModifiers);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetMaxCarryWeight()
    {
        float limit = m_maxCarryWeight;
        m_seman.ModifyMaxCarryWeight(limit, ref limit);
        return limit;
    }

    public override bool IsEncumbered()
    {
        float weight = 0f;
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems()) weight += item.m_shared.m_weight * item.m_stack;
        return weight > GetMaxCarryWeight();
    }

    // A station counts as known at level 1 once the player has been within 20 m of one (no extensions in the stand-in).
    private void UpdateKnownStations()
    {
        foreach (CraftingStation station in FindObjectsByType<CraftingStation>(FindObjectsSortMode.None))
            if (Vector3.Distance(station.transform.position, transform.position) < 20f && !m_knownStations.ContainsKey(station.m_name))
                m_knownStations[station.m_name] = 1;
    }

    private bool KnowStationLevel(string name, int level) => m_knownStations.TryGetValue(name, out int known) && known >= level;

    public void AddKnownPiece(Piece piece) => m_knownRecipes.Add(piece.m_name);

    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);

    private void UpdateKnownRecipesList()
    {
        if (ObjectDB.instance == null) return;
        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
            if (recipe != null && recipe.m_item != null && !m_knownRecipes.Contains(recipe.m_item.m_itemData.m_shared.m_name)
                && HaveRequirementItems(recipe, true, 0))
                m_knownRecipes.Add(recipe.m_item.m_itemData.m_shared.m_name);
    }

    // discover: the station level is known and every material was seen; otherwise the inventory holds the amounts.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirementItems(Recipe piece, bool discover, int qualityLevel, int amount = 1)
    {
        if (piece.m_craftingStation != null && discover && !KnowStationLevel(piece.m_craftingStation.m_name, piece.m_minStationLevel)) return false;
        foreach (Piece.Requirement req in piece.m_resources)
        {
            if (req == null || req.m_resItem == null) continue;
            string name = req.m_resItem.m_itemData.m_shared.m_name;
            int need = req.GetAmount(qualityLevel) * amount;
            if (discover ? need > 0 && !m_knownMaterial.Contains(name) : m_inventory.CountItems(name) < need) return false;
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        // IsKnown looks up the piece's own name among known recipes in this stub. The game's
        // Player instead requires every resource to be a known material, and it also checks the
        // piece's crafting station, which this stub ignores in every mode.
        if (mode == RequirementMode.IsKnown) return m_knownRecipes.Contains(piece.m_name);
        foreach (Piece.Requirement req in piece.m_resources)
        {
            if (req == null || req.m_resItem == null || req.m_amount <= 0) continue;
            int have = m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name);
            if (mode == RequirementMode.CanAlmostBuild ? have == 0 : have < req.m_amount) return false;
        }
        return true;
    }

    // Places a copy of the piece's prefab (its ZNetView makes the ZDO) and marks this player as the builder.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack = false)
    {
        if (piece == null) return false;
        GameObject go = Instantiate(piece.gameObject, pos, rot);
        Piece placed = go.GetComponent<Piece>();
        if (placed != null) placed.SetCreator(GetPlayerID());
        return true;
    }
}

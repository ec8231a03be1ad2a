// Stand-in of the game's Player (plain, written from the plug-in's calls; not the game's code).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Player : Humanoid
{
    public enum PlacementStatus
    {
        Valid,
        Invalid,
        NeedCultivated,
        WrongBiome
    }

    public enum RequirementMode
    {
        CanBuild,
        IsKnown,
        CanAlmostBuild
    }

    public partial class Food
    {
        public string m_name;
        public ItemDrop.ItemData m_item;
        public float m_time;
        public float m_health;
        public float m_stamina;
    }

    public static Player m_localPlayer;
    static readonly List<Player> s_players = new();
    static GameObject s_ghostRoot;
    static long s_nextID;
    static bool m_enableAutoPickup = true;

    public long m_playerID = ++s_nextID;
    public float m_maxCarryWeight = 300f;
    public float m_autoPickupRange = 2f;
    public float m_guardianPowerCooldown;
    public float m_guardianPowerMaxCooldown = 1200f;
    public float m_buildStamina = 10f;
    public double m_wakeupTime;
    public Dictionary<string, string> m_customData = new();
    public GameObject m_hovering;
    public Piece m_selectedPiece;
    public Bed m_currentBed;
    public CraftingStation m_currentStation;
    public bool m_teleporting;
    List<Food> m_foods = new();
    bool m_inBed;
    GameObject m_placementGhost;
    Piece m_ghostPrefab;
    PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    bool m_noPlacementCost;
    int m_removeRayMask;
    int m_placeRayMask;
    float m_maxPlaceDistance = 8f;

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_removeRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");
        m_placeRayMask = m_removeRayMask;
    }

    void OnDestroy()
    {
        s_players.Remove(this);
        if (m_placementGhost != null) Destroy(m_placementGhost);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public static List<Player> GetAllPlayers() => s_players;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        if (this != m_localPlayer) return;
        float dt = Time.deltaTime;
        bool takeInput = TakeInput();
        m_seman.Update(dt);
        UpdateFood(dt, false);
        UpdateGuardianPower(dt);
        AutoPickup(dt);
        if (takeInput && m_hovering != null && ZInput.GetButtonDown("Use"))
        {
            Bed bed = m_hovering.GetComponentInParent<Bed>();
            if (bed != null) bed.Interact(this, false, false);
        }
        UpdatePlacementGhost(false);
        if (GetSelectedPiece() != null) UpdatePlacement(takeInput, dt);
    }

    public long GetPlayerID() => m_playerID;

    public List<Food> GetFoods() => m_foods;

    public bool IsTeleporting() => m_teleporting;

    public bool InBed() => m_inBed;

    public void SetSleeping(bool sleep)
    {
        m_inBed = sleep;
        if (!sleep && ZNet.instance != null) m_wakeupTime = ZNet.instance.GetTimeSeconds();
    }

    public GameObject GetHoverObject() => m_hovering;

    public Piece GetHoveringPiece() => m_hovering != null ? m_hovering.GetComponentInParent<Piece>() : null;

    public Piece GetSelectedPiece() => m_selectedPiece;

    public void SetSelectedPiece(Piece piece) => m_selectedPiece = piece;

    public CraftingStation GetCurrentCraftingStation() => m_currentStation;

    public PlacementStatus GetPlacementStatus() => m_placementStatus;

    public bool NoCostCheat() => m_noPlacementCost;

    public bool PlacementCostDisabled => m_noPlacementCost || ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoBuildCost);

    public void SetInventorySize(int rows) => m_inventory.SetHeight(rows);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => !Console.IsVisible() && !TextInput.IsVisible() && !Menu.IsVisible() && !InventoryGui.IsVisible();

    /// <summary>
    /// Moves the transform at once and returns true every time; the game's version refuses while a
    /// teleport is already under way and otherwise starts a teleport that finishes after the target
    /// area loads.
    /// </summary>
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        transform.position = pos;
        transform.rotation = rot;
        return true;
    }

    /// <summary>
    /// Writes only the custom data count and pairs; the game's player save also holds inventory,
    /// known recipes, foods, skills and much more, so only round-trips of m_customData can be
    /// checked against this.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_customData.Count);
        foreach (KeyValuePair<string, string> kv in m_customData)
        {
            pkg.Write(kv.Key);
            pkg.Write(kv.Value);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned()
    {
        m_dead = false;
        m_inBed = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        m_dead = true;
        m_foods.Clear();
        m_seman.RemoveAllStatusEffects();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    bool CanEat(ItemDrop.ItemData item, bool showMessages)
    {
        foreach (Food food in m_foods)
        {
            if (food.m_name == item.m_shared.m_name) return false;
        }
        if (m_foods.Count >= 3)
        {
            if (showMessages) Message(MessageHud.MessageType.Center, "$msg_isfull");
            return false;
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    bool EatFood(ItemDrop.ItemData item)
    {
        foreach (Food food in m_foods)
        {
            if (food.m_name == item.m_shared.m_name)
            {
                food.m_item = item;
                food.m_time = item.m_shared.m_foodBurnTime;
                UpdateFood(0f, true);
                return true;
            }
        }
        if (m_foods.Count < 3)
        {
            m_foods.Add(new Food { m_name = item.m_shared.m_name, m_item = item, m_time = item.m_shared.m_foodBurnTime });
            UpdateFood(0f, true);
            return true;
        }
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateFood(float dt, bool forceUpdate)
    {
        foreach (Food food in m_foods.ToArray())
        {
            food.m_time -= dt;
            if (food.m_time <= 0f)
            {
                m_foods.Remove(food);
                continue;
            }
            float burn = food.m_item.m_shared.m_foodBurnTime;
            float strength = Mathf.Pow(burn > 0f ? Mathf.Clamp01(food.m_time / burn) : 1f, 0.3f);
            food.m_health = food.m_item.m_shared.m_food * strength;
            food.m_stamina = food.m_item.m_shared.m_foodStamina * strength;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateGuardianPower(float dt)
    {
        if (m_guardianPowerCooldown > 0f) m_guardianPowerCooldown = Mathf.Max(0f, m_guardianPowerCooldown - dt);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    bool ActivateGuardianPower()
    {
        if (m_guardianPowerCooldown > 0f) return false;
        m_guardianPowerCooldown = m_guardianPowerMaxCooldown;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void AutoPickup(float dt)
    {
        if (!m_enableAutoPickup || IsDead() || IsTeleporting()) return;
        Vector3 center = transform.position;
        foreach (ItemDrop item in ItemDrop.s_instances.ToArray())
        {
            if (item == null || !item.gameObject.activeInHierarchy) continue;
            if (!item.m_autoPickup) continue;
            if (Vector3.Distance(item.transform.position, center) > m_autoPickupRange) continue;
            if (m_inventory.AddItem(item.m_itemData)) Destroy(item.gameObject);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Repair(ItemDrop.ItemData toolItem, Piece repairPiece)
    {
        Piece piece = GetHoveringPiece();
        if (piece == null || !CheckCanRemovePiece(piece)) return;
        WearNTear wear = piece.GetComponent<WearNTear>();
        if (wear != null) wear.Repair();
    }

    bool CheckCanRemovePiece(Piece piece) => piece != null && piece.m_canBeRemoved;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        foreach (Piece.Requirement req in piece.m_resources)
        {
            if (req.m_resItem == null) continue;
            string name = req.m_resItem.m_itemData.m_shared.m_name;
            if (mode == RequirementMode.CanAlmostBuild ? !m_inventory.HaveItem(name) : m_inventory.CountItems(name) < req.GetAmount(0)) return false;
        }
        return true;
    }

    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1) => HaveRequirementItems(recipe, discover, qualityLevel, amount);

    [MethodImpl(MethodImplOptions.NoInlining)]
    bool HaveRequirementItems(Recipe piece, bool discover, int qualityLevel, int amount)
    {
        foreach (Piece.Requirement req in piece.m_resources)
        {
            if (req.m_resItem == null) continue;
            if (m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) < req.GetAmount(qualityLevel) * amount) return false;
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement req in requirements)
        {
            if (req.m_resItem == null) continue;
            int amount = req.GetAmount(qualityLevel) * multiplier;
            if (amount > 0) m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, amount, itemQuality, true);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdatePlacement(bool takeInput, float dt)
    {
        if (!takeInput || !ZInput.GetButtonDown("Attack")) return;
        Piece piece = GetSelectedPiece();
        if (piece == null) return;
        bool noCost = NoCostCheat() || PlacementCostDisabled;
        if (!noCost && !HaveRequirements(piece, RequirementMode.CanBuild))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return;
        }
        if (TryPlacePiece(piece) && !noCost) ConsumeResources(piece.m_resources, 0, -1, 1);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPlacePiece(Piece piece)
    {
        if (m_placementGhost == null || m_placementStatus != PlacementStatus.Valid)
        {
            Message(MessageHud.MessageType.Center, "$msg_invalidplacement");
            return false;
        }
        Transform ghost = m_placementGhost.transform;
        PlacePiece(piece, ghost.position, ghost.rotation, true, NoCostCheat());
        UseStamina(GetBuildStamina());
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack, bool noCost)
    {
        GameObject go = Instantiate(piece.gameObject, pos, rot);
        Piece placed = go.GetComponent<Piece>();
        if (placed != null) placed.SetCreator(GetPlayerID());
        TerrainOp op = go.GetComponent<TerrainOp>();
        if (op != null) op.Apply();
        if (Game.instance != null) Game.instance.IncrementPlayerStat(PlayerStatType.Builds);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    float GetBuildStamina() => m_buildStamina;

    [MethodImpl(MethodImplOptions.NoInlining)]
    float GetPlaceDurability(ItemDrop.ItemData item) => item.m_shared.m_useDurabilityDrain;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PieceRayTest(out Vector3 point, out Vector3 normal, out Piece piece, out Heightmap heightmap, out Collider waterSurface, bool water)
    {
        point = Vector3.zero;
        normal = Vector3.up;
        piece = null;
        heightmap = null;
        waterSurface = null;
        Transform eye = GameCamera.instance != null ? GameCamera.instance.transform : m_eye;
        if (eye == null || !Physics.Raycast(eye.position, eye.forward, out RaycastHit hit, 50f, m_placeRayMask) || hit.collider == null) return false;
        point = hit.point;
        normal = hit.normal;
        piece = hit.collider.GetComponentInParent<Piece>();
        heightmap = Heightmap.FindHeightmap(hit.point);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdatePlacementGhost(bool flashGuardStone)
    {
        Piece selected = GetSelectedPiece();
        if (selected == null)
        {
            if (m_placementGhost != null) Destroy(m_placementGhost);
            m_placementGhost = null;
            m_placementStatus = PlacementStatus.Invalid;
            return;
        }
        if (m_placementGhost == null || m_ghostPrefab != selected)
        {
            if (m_placementGhost != null) Destroy(m_placementGhost);
            if (s_ghostRoot == null)
            {
                s_ghostRoot = new GameObject("PlacementGhosts");
                s_ghostRoot.SetActive(false);
            }
            m_placementGhost = Instantiate(selected.gameObject, s_ghostRoot.transform);
            m_ghostPrefab = selected;
        }
        if (!PieceRayTest(out Vector3 point, out Vector3 normal, out Piece hitPiece, out Heightmap heightmap, out Collider water, false))
        {
            m_placementStatus = PlacementStatus.Invalid;
            return;
        }
        m_placementGhost.transform.position = point;
        m_placementStatus = PlacementStatus.Valid;
        Heightmap.Biome onlyIn = selected.m_onlyInBiome;
        Heightmap.Biome biome = heightmap != null ? heightmap.GetBiome(point) : Heightmap.Biome.Meadows;
        if (onlyIn != Heightmap.Biome.None && (biome & onlyIn) == Heightmap.Biome.None) m_placementStatus = PlacementStatus.WrongBiome;
        else if (selected.m_cultivatedGroundOnly && (heightmap == null || !heightmap.IsCultivated(point))) m_placementStatus = PlacementStatus.NeedCultivated;
    }
}

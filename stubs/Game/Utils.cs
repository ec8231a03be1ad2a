// Stand-in of the game's Utils, GameCamera, Menu, Location, ZoneSystem, GlobalKeys, DLCMan and Floating (plain, written from the plug-in's calls; not the game's code).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static partial class Utils
{
    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float dx = v1.x - v0.x, dz = v1.z - v0.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name)
    {
        int i = name.IndexOf("(Clone)");
        return i >= 0 ? name.Substring(0, i) : name;
    }
}

public partial class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    void Awake() => instance = this;

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    void LateUpdate() => UpdateMouseCapture();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMouseCapture()
    {
        bool free = Menu.IsVisible() || TextInput.IsVisible() || InventoryGui.IsVisible() || Console.IsVisible() || Minimap.IsOpen();
        ZCursor.LockState = free ? CursorLockMode.None : CursorLockMode.Locked;
    }
}

public partial class Menu : MonoBehaviour
{
    public static Menu instance;
    public bool m_visible;

    void Awake() => instance = this;

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    public static bool IsActive() => IsVisible();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            m_visible = !m_visible;
        }
    }
}

public partial class Location : MonoBehaviour
{
    static readonly List<Location> s_locations = new();
    public bool m_noBuild = true;
    public float m_exteriorRadius = 20f;

    void Awake() => s_locations.Add(this);

    void OnDestroy() => s_locations.Remove(this);

    public static bool IsInsideNoBuildLocation(Vector3 point)
    {
        foreach (Location l in s_locations)
        {
            if (l && l.m_noBuild && Utils.DistanceXZ(point, l.transform.position) < l.m_exteriorRadius)
            {
                return true;
            }
        }
        return false;
    }
}

public enum GlobalKeys
{
    NoBuildCost,
    NoCraftCost,
    NoWorkbench,
    AllPiecesUnlocked,
    PlayerDamage
}

public partial class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public readonly HashSet<GlobalKeys> m_globalKeys = new();

    void Awake() => instance = this;

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key);
}

public partial class DLCMan
{
    public static DLCMan instance = new();
    public readonly HashSet<string> m_installed = new();

    public bool IsDLCInstalled(string name) => m_installed.Contains(name);
}

public static partial class Floating
{
    public static float s_waterLevel = -1000f;

    /// <summary>
    /// This stub returns one fixed level and ignores both p and waveFactor, unlike the game, which
    /// samples the water surface at the point with waves.
    /// </summary>
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f) => s_waterLevel;
}

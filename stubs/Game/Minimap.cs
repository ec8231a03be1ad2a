// Stand-in of the game's Minimap (plain, written from the plug-in's calls; not the game's code).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public partial class Minimap : MonoBehaviour
{
    public enum MapMode
    {
        None,
        Small,
        Large
    }

    public enum PinType
    {
        Icon0,
        Icon1,
        Icon2,
        Icon3,
        Icon4,
        Death,
        Bed,
        Player
    }

    public partial class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
        public string m_author;
        public RectTransform m_uiElement;
        public Image m_iconElement;
    }

    public static Minimap instance;
    public MapMode m_mode = MapMode.Small;
    public float m_exploreRadius = 100f;
    public float m_lastExploreRadius;
    public int m_exploreAllCount;
    public float m_pinInteractRadius = 5f;
    List<PinData> m_pins = new();
    RectTransform m_pinRoot;

    void Awake()
    {
        instance = this;
        m_pinRoot = (RectTransform)new GameObject("pins", typeof(RectTransform)).transform;
        m_pinRoot.SetParent(transform, false);
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    void Update()
    {
        if (Player.m_localPlayer != null) UpdateExplore(Time.deltaTime, Player.m_localPlayer);
        UpdatePins();
    }

    public float PinInteractRadius => m_pinInteractRadius;

    public static bool IsOpen() => instance != null && instance.m_mode == MapMode.Large;

    public void SetMapMode(MapMode mode) => m_mode = mode;

    public List<PinData> GetPins() => m_pins;

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, string author = "")
    {
        var pin = new PinData { m_name = name, m_type = type, m_pos = pos, m_save = save, m_checked = isChecked, m_ownerID = ownerID, m_author = author };
        var go = new GameObject("pin", typeof(RectTransform), typeof(Image));
        go.transform.SetParent(m_pinRoot, false);
        pin.m_uiElement = (RectTransform)go.transform;
        pin.m_iconElement = go.GetComponent<Image>();
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        m_pins.Remove(pin);
        if (pin.m_uiElement != null) Destroy(pin.m_uiElement.gameObject);
    }

    /// <summary>
    /// Returns the given position unchanged, so the pointer's screen coordinates are compared
    /// directly with world-space pin positions; the game converts a point on the map image into
    /// world coordinates.
    /// </summary>
    Vector3 ScreenToWorldPoint(Vector3 screenPos) => screenPos;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMapLeftClick()
    {
        Vector3 point = ScreenToWorldPoint(ZInput.pointerPosition);
        foreach (PinData pin in m_pins)
        {
            if (Utils.DistanceXZ(point, pin.m_pos) < PinInteractRadius)
            {
                pin.m_checked = !pin.m_checked;
                return;
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePins()
    {
        foreach (PinData pin in m_pins)
        {
            if (pin.m_iconElement != null) pin.m_iconElement.color = pin.m_checked ? Color.gray : Color.white;
            if (pin.m_uiElement != null) pin.m_uiElement.anchoredPosition = new Vector2(pin.m_pos.x, pin.m_pos.z);
        }
    }

    /// <summary>
    /// Only copies the radius into m_lastExploreRadius; the game reveals the fog of war around the
    /// player here.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateExplore(float dt, Player player) => m_lastExploreRadius = m_exploreRadius;

    /// <summary>
    /// Only counts calls; the game uncovers the whole map.
    /// </summary>
    public void ExploreAll() => m_exploreAllCount++;
}

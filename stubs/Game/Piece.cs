// Stand-in of the game's Piece, PieceTable, CraftingStation, StationExtension, CircleProjector and EffectList (plain, written from the plug-in's calls; not the game's code).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Piece : MonoBehaviour
{
    public int m_comfort;
    static readonly List<Piece> s_allPieces = new();
    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public bool m_enabled = true;
    public bool m_canBeRemoved = true;
    public bool m_groundOnly;
    public bool m_cultivatedGroundOnly;
    public bool m_waterPiece;
    public bool m_noInWater;
    public float m_spaceRequirement;
    public Heightmap.Biome m_onlyInBiome;
    public CraftingStation m_craftingStation;
    public string m_dlc = "";
    public Requirement[] m_resources = new Requirement[0];
    public EffectList m_placeEffect = new();
    long m_creator;

    void Awake() => s_allPieces.Add(this);
    void OnDestroy() => s_allPieces.Remove(this);

    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (Piece piece in s_allPieces)
            if (piece && piece.gameObject.activeInHierarchy && Vector3.Distance(p, piece.transform.position) < radius) pieces.Add(piece);
    }

    public void GetSnapPoints(List<Transform> points)
    {
        for (int i = 0; i < transform.childCount; i++)
            if (transform.GetChild(i).CompareTag("snappoint")) points.Add(transform.GetChild(i));
    }

    public bool CanBeRemoved() => m_canBeRemoved;
    public long GetCreator() => m_creator;
    public void SetCreator(long uid) => m_creator = uid;
    public bool IsPlacedByPlayer() => m_creator != 0;
    public GlobalKeys FreeBuildKey() => GlobalKeys.NoBuildCost;

    public enum PieceCategory
    {
        Misc,
        Crafting,
        Building,
        Furniture
    }

    [System.Serializable]
    public partial class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;

        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }
}

public partial class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new();
    public List<Piece> m_availablePieces = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAvailable()
    {
        m_availablePieces.Clear();
        foreach (GameObject go in m_pieces)
        {
            Piece piece = go ? go.GetComponent<Piece>() : null;
            if (piece && piece.m_enabled) m_availablePieces.Add(piece);
        }
    }
}

public partial class CraftingStation : MonoBehaviour
{
    static readonly List<CraftingStation> s_allStations = new();
    public string m_name = "";
    public float m_rangeBuild = 20f;
    public float m_extraRangePerLevel = 4f;
    public bool m_upgrader;

    void Awake() => s_allStations.Add(this);
    void OnDestroy() => s_allStations.Remove(this);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        if (!s_allStations.Contains(this)) s_allStations.Add(this);
    }

    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point) =>
        s_allStations.Find(s => s && s.m_name == name && s.gameObject.activeInHierarchy && Vector3.Distance(s.transform.position, point) <= s.m_rangeBuild);
}

public partial class StationExtension : MonoBehaviour
{
    public CraftingStation m_craftingStation;
    public bool m_stack;
}

public partial class CircleProjector : MonoBehaviour
{
    public float m_radius = 5f;
}

[System.Serializable]
public partial class EffectList
{
    public GameObject[] m_prefabs = new GameObject[0];
    public List<Vector3> m_createdAt = new();

    /// <summary>
    /// Only records the position and instantiates every prefab; scale, variant and ownerId are
    /// ignored here, whereas the game's EffectList uses variant to choose which effects spawn and
    /// applies scale to them.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID ownerId = default)
    {
        m_createdAt.Add(basePos);
        var created = new GameObject[m_prefabs.Length];
        for (int i = 0; i < m_prefabs.Length; i++) created[i] = Object.Instantiate(m_prefabs[i], basePos, baseRot, baseParent);
        return created;
    }
}

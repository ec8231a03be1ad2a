// Stand-in of the game's PrivateArea, the ward (plain, written from the plug-in's calls; not the game's code).
using System.Collections.Generic;
using UnityEngine;

public partial class PrivateArea : MonoBehaviour
{
    private static List<PrivateArea> m_allAreas = new();
    public float m_radius = 10f;
    public bool m_enabled = true;
    public List<long> m_permitted = new();

    void OnEnable() => m_allAreas.Add(this);
    void OnDisable() => m_allAreas.Remove(this);

    private bool IsEnabled() => m_enabled;
    private bool IsInside(Vector3 point, float radius) => Utils.DistanceXZ(transform.position, point) < m_radius + radius;

    private bool IsPermitted(long playerID)
    {
        Piece piece = GetComponent<Piece>();
        return (piece && piece.GetCreator() == playerID) || m_permitted.Contains(playerID);
    }

    /// <summary>
    /// Both flash and wardCheck are ignored in this stub, while the game's CheckAccess flashes the
    /// blocking ward's shield when flash is set and access is denied.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long id = Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID() : 0;
        foreach (PrivateArea area in m_allAreas)
            if (area && area.IsEnabled() && area.IsInside(point, radius) && !area.IsPermitted(id)) return false;
        return true;
    }
}

using UnityEngine;

namespace quadeto;

internal static partial class ShiftAutoPlant
{
    /// <summary>
    /// The picking point takes the ground height under x/z, since batch points keep the origin's
    /// y. With no heightmap there, the point is left as given and the answer is false.
    /// </summary>
    private static bool CultivatedPoint(Vector3 point, out Heightmap heightmap, out Vector3 pickingPoint)
    {
        heightmap = Heightmap.FindHeightmap(point);
        pickingPoint = point;
        if (heightmap == null) return false;
        pickingPoint.y = heightmap.GetHeight(point);
        return heightmap.IsCultivated(point);
    }
}

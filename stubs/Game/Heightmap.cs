// Stand-in of the game's Heightmap, TerrainOp and TerrainModifier (plain, written from the plug-in's calls; not the game's code).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512
    }

    sealed class Point
    {
        public float m_original, m_height;
        public bool m_cultivated;
        public Biome m_biome;
    }

    const float Step = 0.25f;
    static readonly List<Heightmap> s_heightmaps = new();
    public float m_width = 64f;
    public Biome m_biome = Biome.Meadows;
    readonly Dictionary<long, Point> m_points = new();

    void Awake()
    {
        s_heightmaps.Add(this);
    }

    void OnDestroy()
    {
        s_heightmaps.Remove(this);
    }

    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (Heightmap h in s_heightmaps)
        {
            if (h != null && h.isActiveAndEnabled && Mathf.Abs(point.x - h.transform.position.x) <= h.m_width * 0.5f && Mathf.Abs(point.z - h.transform.position.z) <= h.m_width * 0.5f)
            {
                return h;
            }
        }
        return null;
    }

    Point GetPoint(int x, int z)
    {
        long key = ((long)x << 32) ^ (uint)z;
        if (!m_points.TryGetValue(key, out Point p))
        {
            // An untouched point takes the object's own height and biome, so the ground is flat
            // and has one biome, unlike the game's generated heights and biomes.
            float y = transform.position.y;
            m_points[key] = p = new Point { m_original = y, m_height = y, m_biome = m_biome };
        }
        return p;
    }

    Point GetPoint(Vector3 point)
    {
        return GetPoint(Mathf.RoundToInt(point.x / Step), Mathf.RoundToInt(point.z / Step));
    }

    IEnumerable<Point> Points(Vector3 center, float radius)
    {
        int x0 = Mathf.CeilToInt((center.x - radius) / Step), x1 = Mathf.FloorToInt((center.x + radius) / Step);
        int z0 = Mathf.CeilToInt((center.z - radius) / Step), z1 = Mathf.FloorToInt((center.z + radius) / Step);
        for (int x = x0; x <= x1; x++)
        {
            for (int z = z0; z <= z1; z++)
            {
                float dx = x * Step - center.x, dz = z * Step - center.z;
                if (dx * dx + dz * dz <= radius * radius + 1e-4f)
                {
                    yield return GetPoint(x, z);
                }
            }
        }
    }

    public float GetHeight(Vector3 point)
    {
        return GetPoint(point).m_height;
    }

    public bool IsCultivated(Vector3 point)
    {
        return GetPoint(point).m_cultivated;
    }

    public Biome GetBiome(Vector3 point)
    {
        return GetPoint(point).m_biome;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LevelTerrain(Vector3 center, float radius, float targetHeight)
    {
        foreach (Point p in Points(center, radius))
        {
            p.m_height = p.m_original + Mathf.Clamp(targetHeight - p.m_original, -8f, 8f);
        }
    }

    public void PaintCultivated(Vector3 center, float radius)
    {
        foreach (Point p in Points(center, radius))
        {
            p.m_cultivated = true;
        }
    }
}

public partial class TerrainOp : MonoBehaviour
{
    [Serializable]
    public partial class Settings
    {
        public bool m_level;
        public float m_levelRadius = 2f;
        public bool m_raise;
        public float m_raiseRadius = 2f;
        public bool m_smooth;
        public float m_smoothRadius = 2f;
        public bool m_paintCleared;
        public float m_paintRadius = 2f;
    }

    public Settings m_settings = new();

    public float GetRadius()
    {
        Settings s = m_settings;
        return Mathf.Max(s.m_level ? s.m_levelRadius : 0f, s.m_raise ? s.m_raiseRadius : 0f, s.m_smooth ? s.m_smoothRadius : 0f, s.m_paintCleared ? s.m_paintRadius : 0f);
    }

    public void Apply()
    {
        Vector3 position = transform.position;
        Heightmap heightmap = Heightmap.FindHeightmap(position);
        if (heightmap == null)
        {
            return;
        }
        // Only levelling and painting change the terrain; raise and smooth settings count toward
        // GetRadius but do nothing here, whereas the game applies them.
        if (m_settings.m_level)
        {
            heightmap.LevelTerrain(position, m_settings.m_levelRadius, position.y);
        }
        if (m_settings.m_paintCleared)
        {
            heightmap.PaintCultivated(position, m_settings.m_paintRadius);
        }
    }
}

public partial class TerrainModifier : MonoBehaviour
{
    public bool m_level;
    public float m_levelRadius = 2f;
    public bool m_smooth;
    public float m_smoothRadius = 2f;
    public bool m_paintCleared;
    public float m_paintRadius = 2f;

    public float GetRadius()
    {
        return Mathf.Max(m_level ? m_levelRadius : 0f, m_smooth ? m_smoothRadius : 0f, m_paintCleared ? m_paintRadius : 0f);
    }
}

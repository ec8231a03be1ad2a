// Stand-in of the game's WearNTear (plain, written from the plug-in's calls; not the game's code).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class WearNTear : MonoBehaviour
{
    public enum MaterialType
    {
        Wood,
        Stone,
        Iron,
        HardWood
    }

    const float Reach = 2.1f;
    static readonly List<WearNTear> s_all = new();
    public MaterialType m_materialType;
    public float m_health = 100f;
    public float m_currentHealth = 100f;
    public float m_support;

    void Awake()
    {
        m_currentHealth = m_health;
        s_all.Add(this);
    }

    void OnDestroy()
    {
        s_all.Remove(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void GetMaterialProperties(out float maxSupport, out float minSupport, out float horizontalLoss, out float verticalLoss)
    {
        switch (m_materialType)
        {
            case MaterialType.Stone:
                maxSupport = 1000f; minSupport = 100f; horizontalLoss = 500f; verticalLoss = 100f;
                break;
            case MaterialType.Iron:
                maxSupport = 1500f; minSupport = 20f; horizontalLoss = 100f; verticalLoss = 100f;
                break;
            case MaterialType.HardWood:
                maxSupport = 140f; minSupport = 10f; horizontalLoss = 20f; verticalLoss = 15f;
                break;
            default:
                maxSupport = 100f; minSupport = 10f; horizontalLoss = 20f; verticalLoss = 15f;
                break;
        }
    }

    public float GetSupport()
    {
        return m_support;
    }

    bool OnGround()
    {
        Vector3 p = transform.position;
        Heightmap h = Heightmap.FindHeightmap(p);
        return p.y - (h != null ? h.GetHeight(p) : 0f) <= 0.5f;
    }

    public static void UpdateSupport()
    {
        for (bool broke = true; broke;)
        {
            List<WearNTear> all = s_all.FindAll(w => w != null);
            foreach (WearNTear w in all)
            {
                w.GetMaterialProperties(out float max, out _, out _, out _);
                w.m_support = w.OnGround() ? max : 0f;
            }
            for (bool changed = true; changed;)
            {
                changed = false;
                foreach (WearNTear w in all)
                {
                    w.GetMaterialProperties(out _, out _, out float horizontal, out float vertical);
                    foreach (WearNTear o in all)
                    {
                        Vector3 d = w.transform.position - o.transform.position;
                        float flat = new Vector2(d.x, d.z).magnitude;
                        float support;
                        if (d.y > 0.5f && d.y <= Reach && flat <= 1f)
                        {
                            support = o.m_support - vertical;
                        }
                        else if (o != w && Mathf.Abs(d.y) <= 0.5f && flat <= Reach)
                        {
                            support = o.m_support - horizontal;
                        }
                        else
                        {
                            continue;
                        }
                        if (support > w.m_support + 0.001f)
                        {
                            w.m_support = support;
                            changed = true;
                        }
                    }
                }
            }
            broke = false;
            foreach (WearNTear w in all)
            {
                w.GetMaterialProperties(out _, out float min, out _, out _);
                if (w.m_support < min)
                {
                    w.Remove(false);
                    broke = true;
                }
            }
        }
    }

    public bool Repair()
    {
        if (m_currentHealth >= m_health)
        {
            return false;
        }
        m_currentHealth = m_health;
        return true;
    }

    /// <summary>
    /// blockDrop is ignored and nothing is dropped in this stub. The game returns the piece's build
    /// resources when a piece is removed, unless blockDrop is set.
    /// </summary>
    public void Remove(bool blockDrop)
    {
        s_all.Remove(this);
        Destroy(gameObject);
    }
}

// Stand-in of the game's Plant and Pickable (plain, written from the plug-in's calls; not the game's code).
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Plant : MonoBehaviour
{
    public enum Status
    {
        Healthy,
        WrongBiome
    }

    public float m_growRadius = 0.5f;
    public float m_attachDistance;
    public float m_growTime = 3000f;
    public GameObject m_grownPrefab;
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
    Status m_status;
    float m_grown;

    /// <summary>
    /// The stub only checks the biome. dt is ignored, and only Healthy or WrongBiome can result.
    /// The game's plant also tests sunlight, free space and cultivated ground, and can report those
    /// failures as further statuses.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateHealth(double dt)
    {
        Vector3 point = transform.position;
        Heightmap heightmap = Heightmap.FindHeightmap(point);
        Heightmap.Biome biome = heightmap != null ? heightmap.GetBiome(point) : Heightmap.Biome.Meadows;
        m_status = (biome & m_biome) != Heightmap.Biome.None ? Status.Healthy : Status.WrongBiome;
    }

    public Status GetStatus()
    {
        return m_status;
    }

    void Update()
    {
        UpdateHealth(Time.deltaTime);
        if (m_status != Status.Healthy || m_grownPrefab == null)
        {
            return;
        }
        m_grown += Time.deltaTime;
        if (m_grown >= m_growTime)
        {
            Instantiate(m_grownPrefab, transform.position, transform.rotation);
            Destroy(gameObject);
        }
    }
}

public partial class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public float m_respawnTimeMinutes;
    public bool m_harvestable;
    bool m_picked;
    float m_pickedTime;

    public bool CanBePicked()
    {
        return !m_picked;
    }

    void Update()
    {
        if (m_picked && m_respawnTimeMinutes > 0f && Time.time - m_pickedTime >= m_respawnTimeMinutes * 60f)
        {
            m_picked = false;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || !CanBePicked())
        {
            return false;
        }
        m_picked = true;
        m_pickedTime = Time.time;
        ItemDrop drop = m_itemPrefab != null ? m_itemPrefab.GetComponent<ItemDrop>() : null;
        if (drop != null)
        {
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_stack = m_amount;
            if (character == null || !character.GetInventory().AddItem(item))
            {
                ItemDrop.DropItem(item, m_amount, transform.position + Vector3.up, Quaternion.identity);
            }
        }
        return true;
    }
}

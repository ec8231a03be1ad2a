// Stand-in of the game's Smelter, Switch and Windmill (plain, written from the plug-in's calls; not the game's code).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Switch : MonoBehaviour
{
}

public partial class Windmill : MonoBehaviour
{
    /// <summary>
    /// Only global wind intensity drives the output here. The game's windmill also scales it by how
    /// covered the windmill is.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetPowerOutput()
    {
        return Mathf.Clamp01(EnvMan.instance != null ? EnvMan.instance.GetWindIntensity() : 0f);
    }
}

public partial class Smelter : MonoBehaviour
{
    public partial class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public int m_maxOre = 10;
    public int m_maxFuel = 20;
    public int m_fuelPerProduct = 1;
    public float m_secPerProduct = 30f;
    public ItemDrop m_fuelItem;
    public Windmill m_windmill;
    public List<ItemConversion> m_conversion = new();
    public List<ItemDrop> m_produced = new();
    /// <summary>
    /// The queue, fuel and timer live in plain fields in this stub. The game keeps the queued ore
    /// and fuel in the object's networked data instead.
    /// </summary>
    readonly List<ItemConversion> m_queue = new();
    float m_fuel;
    float m_timer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_fuel = Mathf.Min(m_fuel, m_maxFuel);
    }

    void Update()
    {
        UpdateSmelter(Time.deltaTime);
    }

    public float GetFuel()
    {
        return m_fuel;
    }

    public int GetQueueSize()
    {
        return m_queue.Count;
    }

    ItemConversion GetConversion(string name)
    {
        return m_conversion.Find(c => c.m_from != null && c.m_from.m_itemData.m_shared.m_name == name);
    }

    public ItemDrop.ItemData FindCookableItem(Inventory inventory)
    {
        foreach (ItemConversion c in m_conversion)
        {
            ItemDrop.ItemData item = c.m_from != null ? inventory.GetItem(c.m_from.m_itemData.m_shared.m_name) : null;
            if (item != null)
            {
                return item;
            }
        }
        return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnAddFuel(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        Inventory inventory = user?.GetInventory();
        string fuel = m_fuelItem?.m_itemData.m_shared.m_name;
        if (inventory == null || fuel == null || m_fuel > m_maxFuel - 1 || (item != null && item.m_shared.m_name != fuel) || inventory.CountItems(fuel) < 1)
        {
            return false;
        }
        inventory.RemoveItem(fuel, 1);
        m_fuel += 1f;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnAddOre(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        Inventory inventory = user?.GetInventory();
        if (inventory == null)
        {
            return false;
        }
        item ??= FindCookableItem(inventory);
        ItemConversion conversion = item != null ? GetConversion(item.m_shared.m_name) : null;
        if (conversion == null || m_queue.Count >= m_maxOre || inventory.CountItems(item.m_shared.m_name) < 1)
        {
            return false;
        }
        inventory.RemoveItem(item.m_shared.m_name, 1);
        m_queue.Add(conversion);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSmelter(float dt)
    {
        bool fuelled = m_fuelItem == null || m_fuel >= m_fuelPerProduct;
        if (m_queue.Count == 0 || !fuelled)
        {
            m_timer = 0f;
            return;
        }
        m_timer += m_windmill != null ? dt * m_windmill.GetPowerOutput() : dt;
        while (m_queue.Count > 0 && m_timer >= m_secPerProduct && (m_fuelItem == null || m_fuel >= m_fuelPerProduct))
        {
            m_timer -= m_secPerProduct;
            if (m_fuelItem != null)
            {
                m_fuel -= m_fuelPerProduct;
            }
            // Finished products are only appended to a list here, whereas the game spawns the
            // output item at the smelter.
            m_produced.Add(m_queue[0].m_to);
            m_queue.RemoveAt(0);
        }
    }
}

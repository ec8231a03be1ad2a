// Stand-in of the game's Inventory (plain, written from the plug-in's calls; not the game's code).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;
using ItemData = ItemDrop.ItemData;

public partial class Inventory
{
    public string m_name;
    public Sprite m_bkg;
    public Action m_onChanged;
    private int m_width;
    private int m_height;
    private readonly List<ItemData> m_inventory = new();

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = w;
        m_height = h;
    }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public void SetHeight(int height) => m_height = height;
    public List<ItemData> GetAllItems() => m_inventory;
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
    public bool HaveEmptySlot() => FindEmptySlot().x >= 0;
    public bool ContainsItem(ItemData item) => m_inventory.Contains(item);
    public bool ContainsItemByName(string name) => m_inventory.Exists(i => i.m_shared.m_name == name);
    public ItemData GetItemAt(int x, int y) => m_inventory.Find(i => i.m_gridPos.x == x && i.m_gridPos.y == y);

    public ItemData GetItem(string name, int quality = -1, bool isPrefabName = false) =>
        m_inventory.Find(i => (isPrefabName ? (i.m_dropPrefab ? i.m_dropPrefab.name : null) : i.m_shared.m_name) == name && (quality < 0 || i.m_quality == quality));

    static bool Matches(ItemData i, string name, int quality, bool worldLevel) =>
        i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality) && (!worldLevel || i.m_worldLevel >= Game.m_worldLevel);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int n = 0;
        foreach (ItemData i in m_inventory)
            if (Matches(i, name, quality, matchWorldLevel)) n += i.m_stack;
        return n;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveItem(string name, bool matchWorldLevel = true) => m_inventory.Exists(i => Matches(i, name, -1, matchWorldLevel));

    public Vector2i FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    static int MaxStack(ItemData item) => Math.Max(1, item.m_shared.m_maxStackSize);

    public bool AddItem(ItemData item)
    {
        int left = item.m_stack, max = MaxStack(item);
        foreach (ItemData i in m_inventory)
        {
            if (left <= 0) break;
            if (i == item || i.m_shared.m_name != item.m_shared.m_name || i.m_quality != item.m_quality || i.m_stack >= max) continue;
            int n = Math.Min(left, max - i.m_stack);
            i.m_stack += n;
            left -= n;
        }
        while (left > 0)
        {
            Vector2i slot = FindEmptySlot();
            if (slot.x < 0) break;
            int n = Math.Min(left, max);
            ItemData put = n == left ? item : item.Clone();
            put.m_stack = n;
            put.m_gridPos = slot;
            m_inventory.Add(put);
            left -= n;
        }
        if (left > 0) item.m_stack = left;
        Changed(true, false);
        return left <= 0;
    }

    public bool AddItem(ItemData item, Vector2i pos)
    {
        if (pos.x < 0 || pos.y < 0 || pos.x >= m_width || pos.y >= m_height || GetItemAt(pos.x, pos.y) != null) return false;
        item.m_gridPos = pos;
        m_inventory.Add(item);
        Changed(true, false);
        return true;
    }

    public void RemoveItem(ItemData item)
    {
        if (m_inventory.Remove(item)) Changed(false, true);
    }

    public bool RemoveItem(ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed(false, true);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemData i in m_inventory.ToArray())
        {
            if (amount <= 0) break;
            if (!Matches(i, name, itemQuality, worldLevelBased)) continue;
            int n = Math.Min(amount, i.m_stack);
            i.m_stack -= n;
            amount -= n;
            if (i.m_stack <= 0) m_inventory.Remove(i);
        }
        Changed(false, true);
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed(false, true);
    }

    public void MoveItemToThis(Inventory fromInventory, ItemData item)
    {
        if (fromInventory == null || !fromInventory.ContainsItem(item)) return;
        ItemData copy = item.Clone();
        int moved = AddItem(copy) ? item.m_stack : item.m_stack - copy.m_stack;
        if (moved > 0) fromInventory.RemoveItem(item, moved);
    }

    public void MoveAll(Inventory fromInventory)
    {
        foreach (ItemData i in fromInventory.GetAllItems().ToArray()) MoveItemToThis(fromInventory, i);
    }

    /// <summary>
    /// Only raises m_onChanged; the game's version also recomputes the inventory's total weight
    /// before calling it.
    /// </summary>
    private void Changed(bool itemAdded, bool itemRemoved) => m_onChanged?.Invoke();

    /// <summary>
    /// Writes one semicolon-separated text line per item, whereas the game's Inventory saves into a
    /// binary ZPackage, so neither can read the other's data.
    /// </summary>
    public string Save()
    {
        var sb = new StringBuilder();
        foreach (ItemData i in m_inventory)
            sb.Append(string.Join(";", i.m_dropPrefab ? i.m_dropPrefab.name : "", i.m_shared.m_name, i.m_stack, i.m_gridPos.x, i.m_gridPos.y,
                i.m_quality, i.m_variant, i.m_worldLevel, i.m_shared.m_maxStackSize, i.m_durability.ToString(CultureInfo.InvariantCulture))).Append('\n');
        return sb.ToString();
    }

    public void Load(string data)
    {
        m_inventory.Clear();
        foreach (string line in data.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] f = line.Split(';');
            GameObject prefab = f[0].Length > 0 && ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(f[0]) : null;
            ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            ItemData item = drop ? drop.m_itemData.Clone() : new ItemData { m_shared = new ItemData.SharedData { m_name = f[1], m_maxStackSize = int.Parse(f[8]) } };
            item.m_dropPrefab = prefab;
            item.m_customData = new Dictionary<string, string>();
            item.m_stack = int.Parse(f[2]);
            item.m_quality = int.Parse(f[5]);
            item.m_variant = int.Parse(f[6]);
            item.m_worldLevel = int.Parse(f[7]);
            item.m_durability = float.Parse(f[9], CultureInfo.InvariantCulture);
            var pos = new Vector2i(int.Parse(f[3]), int.Parse(f[4]));
            if (pos.x < m_width && pos.y < m_height && GetItemAt(pos.x, pos.y) == null)
            {
                item.m_gridPos = pos;
                m_inventory.Add(item);
            }
        }
    }
}

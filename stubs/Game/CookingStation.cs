// Stand-in of the game's CookingStation (plain, written from the plug-in's calls; not the game's code).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class CookingStation : MonoBehaviour
{
    public partial class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }

    public List<ItemConversion> m_conversion = new();
    public Transform[] m_slots = Array.Empty<Transform>();
    public ParticleSystem[] m_donePS = Array.Empty<ParticleSystem>();
    public ParticleSystem[] m_burntPS = Array.Empty<ParticleSystem>();
    ParticleSystem[] m_ps = Array.Empty<ParticleSystem>();
    AudioSource[] m_as = Array.Empty<AudioSource>();
    readonly Dictionary<int, (ItemConversion conversion, float time)> m_cooking = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        m_ps = Array.ConvertAll(m_slots, s => s.GetComponent<ParticleSystem>());
        m_as = Array.ConvertAll(m_slots, s => s.GetComponent<AudioSource>());
    }

    void Update()
    {
        UpdateCooking(Time.deltaTime);
    }

    public bool Cook(string itemName)
    {
        ItemConversion conversion = m_conversion.Find(c => c.m_from != null && c.m_from.m_itemData.m_shared.m_name == itemName);
        for (int i = 0; conversion != null && i < m_slots.Length; i++)
        {
            if (m_cooking.TryAdd(i, (conversion, 0f)))
            {
                return true;
            }
        }
        return false;
    }

    public bool IsDone(int slot)
    {
        return m_cooking.TryGetValue(slot, out var c) && c.time >= c.conversion.m_cookTime;
    }

    /// <summary>
    /// Only counts time up, so an item left on the station never burns; in the game, food left too
    /// long turns to coal.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateCooking(float dt)
    {
        for (int i = 0; i < m_slots.Length; i++)
        {
            if (m_cooking.TryGetValue(i, out var c))
            {
                m_cooking[i] = (c.conversion, c.time + dt);
            }
        }
    }
}

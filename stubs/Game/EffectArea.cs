// Stand-in of the game's EffectArea (plain, written from the plug-in's calls; not the game's code).
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type
    {
        None = 0,
        Heat = 1,
        Fire = 2,
        PlayerBase = 4
    }

    public Type m_type;
    Collider m_collider;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_collider = GetComponent<Collider>();
    }
}

// Stand-in of the game's SEMan, StatusEffect, SE_Stats, SE_Rested, SE_Demister, Demister and ParticleMist (plain, written from the plug-in's calls; not the game's code).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class SEMan
{
    public static int s_statusEffectRested = "Rested".GetStableHashCode();
    readonly List<StatusEffect> m_statusEffects = new();
    readonly Character m_character;

    public SEMan(Character character) => m_character = character;

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.Find(s => s.NameHash() == nameHash);

    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;

    /// <summary>
    /// This stub ignores itemLevel, skillLevel and worldLevel. The game passes the levels on to the
    /// new effect.
    /// </summary>
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int worldLevel = 0)
    {
        StatusEffect prototype = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return prototype == null ? null : AddStatusEffect(prototype, resetTime);
    }

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false)
    {
        StatusEffect active = GetStatusEffect(statusEffect.NameHash());
        if (active != null)
        {
            if (resetTime) active.ResetTime();
            return active;
        }
        StatusEffect clone = statusEffect.Clone();
        m_statusEffects.Add(clone);
        clone.Setup(m_character);
        return clone;
    }

    public void RemoveStatusEffect(int nameHash) => m_statusEffects.RemoveAll(s => s.NameHash() == nameHash);

    public void RemoveAllStatusEffects() => m_statusEffects.Clear();

    public void Update(float dt)
    {
        foreach (StatusEffect s in m_statusEffects.ToArray())
        {
            s.UpdateStatusEffect(dt);
            if (s.IsDone())
            {
                s.Stop();
                m_statusEffects.Remove(s);
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyStaminaRegen(ref float staminaMultiplier)
    {
        foreach (StatusEffect s in m_statusEffects) s.ModifyStaminaRegen(ref staminaMultiplier);
    }
}

public partial class StatusEffect : ScriptableObject
{
    public float m_ttl;
    float m_time;
    protected Character m_character;

    public int NameHash() => name.GetStableHashCode();

    public float GetRemaningTime() => m_ttl - m_time;

    public void ResetTime() => m_time = 0f;

    public bool IsDone() => m_ttl > 0f && m_time >= m_ttl;

    public StatusEffect Clone() => (StatusEffect)MemberwiseClone();

    public virtual void Setup(Character character) => m_character = character;

    public virtual void UpdateStatusEffect(float dt) => m_time += dt;

    public virtual void ModifyStaminaRegen(ref float staminaRegen)
    {
    }

    public virtual void Stop()
    {
    }
}

public partial class SE_Stats : StatusEffect
{
    public float m_staminaRegenMultiplier = 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Setup(Character character) => base.Setup(character);

    public override void ModifyStaminaRegen(ref float staminaRegen) => staminaRegen *= m_staminaRegenMultiplier;
}

public partial class SE_Rested : SE_Stats
{
    public float m_baseTTL = 300f;
    public float m_TTLPerComfortLevel = 60f;

    public override void Setup(Character character)
    {
        base.Setup(character);
        // This stub sets the time from the count of nearby pieces with positive comfort. For
        // example, 3 such pieces give 300 + 60 × 3 = 480 seconds. The game works it out from the
        // player's comfort level instead.
        m_ttl = m_baseTTL + m_TTLPerComfortLevel * GetNearbyComfortPieces(character.transform.position).Count;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static List<Piece> GetNearbyComfortPieces(Vector3 point)
    {
        var pieces = new List<Piece>();
        Piece.GetAllPiecesInRadius(point, 10f, pieces);
        pieces.RemoveAll(p => p.m_comfort <= 0);
        return pieces;
    }
}

public partial class SE_Demister : StatusEffect
{
    public GameObject m_ballPrefab;
    GameObject m_ballInstance;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Setup(Character character)
    {
        base.Setup(character);
        if (m_ballInstance == null && m_ballPrefab != null)
            m_ballInstance = Instantiate(m_ballPrefab, character.transform.position + Vector3.up, Quaternion.identity);
    }

    public override void Stop()
    {
        if (m_ballInstance != null) Destroy(m_ballInstance);
    }
}

public partial class Demister : MonoBehaviour
{
    public ParticleSystemForceField m_forceField;

    void Awake()
    {
        if (m_forceField == null) m_forceField = GetComponent<ParticleSystemForceField>();
    }
}

public partial class ParticleMist : MonoBehaviour
{
    public static ParticleMist instance;
    public Heightmap.Biome m_biome = Heightmap.Biome.Mistlands;

    void Awake() => instance = this;

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    void Update()
    {
        ParticleSystem ps = GetComponent<ParticleSystem>();
        if (ps != null) ps.particleCount += 10;
    }

    /// <summary>
    /// The position is ignored in this stub, so any existing ParticleMist makes every point count
    /// as in mist. The game tests the mist at the given point.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsInMist(Vector3 p0) => instance != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsMistBlocked(Vector3 p0, Vector3 p1) => IsInMist(p0) || IsInMist(p1);
}

// Stand-in of the game's Game, PlayerStatType, EnvMan, Bed, Ship, SpawnSystem and TeleportWorld (plain, written from the plug-in's calls; not the game's code).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum PlayerStatType
{
    Deaths,
    PortalsUsed,
    Builds,
    Crafts
}

public partial class Game : MonoBehaviour
{
    public static Game instance;
    public static bool isModded;
    public static float m_resourceRate = 1f;
    public static int m_worldLevel;
    public static float m_durabilityRate = 1f;
    public readonly Dictionary<PlayerStatType, float> m_playerStats = new();
    public bool m_sleeping;

    void Awake() => instance = this;

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    void Update() => UpdateSleeping();

    public void IncrementPlayerStat(PlayerStatType stat, float amount = 1f)
    {
        m_playerStats.TryGetValue(stat, out float current);
        m_playerStats[stat] = current + amount;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int ScaleDrops(GameObject drop, int amount) => Mathf.RoundToInt(amount * m_resourceRate);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSleeping()
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer() || EnvMan.instance == null) return;
        if (m_sleeping)
        {
            m_sleeping = false;
            foreach (Player p in Player.GetAllPlayers()) p.SetSleeping(false);
            return;
        }
        if (!EnvMan.IsAfternoon() && !EnvMan.IsNight() || !EverybodyIsTryingToSleep()) return;
        EnvMan.instance.SkipToMorning();
        m_sleeping = true;
    }

    static bool EverybodyIsTryingToSleep()
    {
        List<Player> players = Player.GetAllPlayers();
        if (players.Count == 0) return false;
        foreach (Player p in players)
        {
            if (!p.InBed()) return false;
        }
        return true;
    }
}

public partial class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public float m_dayLengthSec = 1800f;
    public float m_sleepCooldownSeconds = 30f;
    public float m_windIntensity = 0.5f;
    public double m_totalSeconds;

    void Awake() => instance = this;

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    void Update() => m_totalSeconds += Time.deltaTime;

    public void SetTime(int day, float fraction) => m_totalSeconds = (day + (double)fraction) * m_dayLengthSec;

    public int GetDay() => (int)Math.Floor(m_totalSeconds / m_dayLengthSec);

    public float GetDayFraction() => (float)(m_totalSeconds / m_dayLengthSec - GetDay());

    public float GetWindIntensity() => m_windIntensity;

    /// <summary>
    /// Jumps straight to the next morning; the game speeds time up gradually instead.
    /// </summary>
    public void SkipToMorning()
    {
        double morning = (GetDay() + 0.25) * m_dayLengthSec;
        if (morning <= m_totalSeconds) morning += m_dayLengthSec;
        m_totalSeconds = morning;
    }

    static float Fraction => instance != null ? instance.GetDayFraction() : 0.5f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsNight() => Fraction < 0.25f || Fraction >= 0.75f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsAfternoon() => Fraction >= 0.5f && Fraction < 0.75f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool CanSleep()
    {
        Player p = Player.m_localPlayer;
        return (IsAfternoon() || IsNight()) && p != null && instance != null && ZNet.instance != null &&
               ZNet.instance.GetTimeSeconds() > p.m_wakeupTime + instance.m_sleepCooldownSeconds;
    }
}

public partial class Bed : MonoBehaviour
{
    public long m_owner;

    public bool IsMine() => m_owner != 0 && Player.m_localPlayer != null && m_owner == Player.m_localPlayer.GetPlayerID();

    public bool IsCurrent() => IsMine() && Player.m_localPlayer.m_currentBed == this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string action = !IsMine() ? "$piece_bed_claim" : IsCurrent() ? "$piece_bed_sleep" : "$piece_bed_setspawn";
        string text = "$piece_bed\n[<color=yellow>$KEY_Use</color>] " + action;
        return Localization.instance != null ? Localization.instance.Localize(text) : text;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid human, bool repeat, bool alt)
    {
        if (repeat || !(human is Player player) || player != Player.m_localPlayer) return false;
        if (m_owner == 0) m_owner = player.GetPlayerID();
        if (!IsMine()) return false;
        if (!IsCurrent())
        {
            player.m_currentBed = this;
            player.Message(MessageHud.MessageType.Center, "$msg_spawnpointset");
            return true;
        }
        if (!EnvMan.CanSleep())
        {
            player.Message(MessageHud.MessageType.Center, "$msg_cantsleep");
            return false;
        }
        player.SetSleeping(true);
        return true;
    }
}

public partial class Ship : MonoBehaviour
{
    static readonly List<Ship> s_ships = new();
    public float m_sailForceFactor = 0.05f;
    public float m_backwardForce = 0.5f;
    public readonly List<Player> m_players = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() => s_ships.Add(this);

    void OnDestroy() => s_ships.Remove(this);

    public static Ship GetLocalShip()
    {
        foreach (Ship s in s_ships)
        {
            if (s && Player.m_localPlayer != null && s.m_players.Contains(Player.m_localPlayer)) return s;
        }
        return null;
    }
}

public partial class SpawnSystem : MonoBehaviour
{
    public partial class SpawnData
    {
        public string m_name = "";
        public bool m_enabled = true;
        public GameObject m_prefab;
        public string m_requiredPersistentEvent = "";
        public int m_maxSpawned = 1;
        public float m_spawnInterval = 90f;
    }

    public List<SpawnData> m_spawnList = new();
    public List<SpawnData> m_lastSpawnList;

    void Update() => UpdateSpawnList(m_spawnList, DateTime.UtcNow, false);

    /// <summary>
    /// Only records the list and spawns nothing, unlike the game.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateSpawnList(List<SpawnData> spawners, DateTime currentTime, bool eventSpawners)
    {
        m_lastSpawnList = spawners;
    }
}

public partial class TeleportWorld : MonoBehaviour
{
    public bool m_allowAllItems;
    public float m_exitDistance = 1f;
    public TeleportWorld m_target;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveTarget() => m_target != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TargetFound() => m_target != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Teleport(Player player)
    {
        if (!TargetFound()) return;
        if (!player.IsTeleportable(m_allowAllItems))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_noteleport");
            return;
        }
        Transform t = m_target.transform;
        player.TeleportTo(t.position + t.rotation * Vector3.forward * m_target.m_exitDistance + Vector3.up, t.rotation, true);
        Game.instance?.IncrementPlayerStat(PlayerStatType.PortalsUsed);
    }
}

// Stand-in of the game's ZDO, ZDOID, ZDOVars and ZDOMan (plain shared object store, written from the plug-in's calls; not the game's code).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;
    public long UserID;
    public uint ID;

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public bool IsNone() => UserID == 0L && ID == 0U;
    public bool Equals(ZDOID o) => UserID == o.UserID && ID == o.ID;
    public override bool Equals(object o) => o is ZDOID z && Equals(z);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public static partial class ZDOVars
{
    public static readonly int s_tag = "tag".GetStableHashCode();
    public static readonly int s_inUse = "inUse".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
}

public partial class ZDO
{
    public ZDOID m_uid;
    public int m_prefab;
    internal ZNetView m_view;
    /// <summary>
    /// One map holds every value type here, so a key set as an int and later as a float keeps only
    /// the float, and GetInt then returns its default; the game keeps each value type apart.
    /// </summary>
    readonly Dictionary<int, object> m_data = new();
    long m_owner;
    Vector3 m_position;
    Quaternion m_rotation = Quaternion.identity;

    public uint DataRevision { get; private set; }

    public long GetOwner() => m_owner;
    public void SetOwner(long uid)
    {
        m_owner = uid;
        DataRevision++;
    }
    public bool IsOwner() => m_owner == ZNet.GetUID();

    public Vector3 GetPosition() => m_view != null ? m_view.transform.position : m_position;
    public void SetPosition(Vector3 pos)
    {
        m_position = pos;
        if (m_view != null) m_view.transform.position = pos;
    }
    public Quaternion GetRotation() => m_view != null ? m_view.transform.rotation : m_rotation;
    public void SetRotation(Quaternion rot)
    {
        m_rotation = rot;
        if (m_view != null) m_view.transform.rotation = rot;
    }

    T Get<T>(int key, T defaultValue) => m_data.TryGetValue(key, out object v) && v is T t ? t : defaultValue;
    void Put(int key, object value)
    {
        m_data[key] = value;
        DataRevision++;
    }

    public int GetInt(string name, int defaultValue = 0) => Get(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => Get(name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Get(hash, defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => Get(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public string GetString(string name, string defaultValue = "") => Get(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);

    public void Set(string name, int value) => Put(name.GetStableHashCode(), value);
    public void Set(int hash, int value) => Put(hash, value);
    public void Set(string name, long value) => Put(name.GetStableHashCode(), value);
    public void Set(int hash, long value) => Put(hash, value);
    public void Set(string name, float value) => Put(name.GetStableHashCode(), value);
    public void Set(int hash, float value) => Put(hash, value);
    public void Set(string name, string value) => Put(name.GetStableHashCode(), value);
    public void Set(int hash, string value) => Put(hash, value);
}

public partial class ZDOMan
{
    public static ZDOMan instance;
    static readonly Dictionary<ZDOID, ZDO> s_objects = new();
    static readonly int[] s_portalPrefabs = { "portal_wood".GetStableHashCode(), "portal_stone".GetStableHashCode(), "portal".GetStableHashCode() };
    static uint s_nextId;
    public readonly List<(long peer, ZDOID id)> m_forceSent = new();
    float m_sendTimer;

    public ZDOMan() => instance = this;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash) => Add(position, prefabHash);

    internal static ZDO Add(Vector3 position, int prefabHash)
    {
        ZDO zdo = new() { m_uid = new ZDOID(ZNet.GetUID(), ++s_nextId), m_prefab = prefabHash };
        zdo.SetOwner(ZNet.GetUID());
        zdo.SetPosition(position);
        s_objects[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => s_objects.TryGetValue(id, out ZDO zdo) ? zdo : null;
    public void DestroyZDO(ZDO zdo) => Remove(zdo);
    internal static void Remove(ZDO zdo) => s_objects.Remove(zdo.m_uid);
    public List<ZDO> GetPortalList() => s_objects.Values.Where(z => Array.IndexOf(s_portalPrefabs, z.m_prefab) >= 0).ToList();
    public void ForceSendZDO(long peerID, ZDOID id) => m_forceSent.Add((peerID, id));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendZDOs(ZNetPeer peer, bool flush)
    {
        int queued = peer.m_socket.GetSendQueueSize();
        if (!flush && queued > 10240) return;
        int room = 10240 - queued;
        while (peer.m_zdoQueue.Count > 0 && peer.m_zdoQueue[0].Size() <= room)
        {
            ZPackage pkg = peer.m_zdoQueue[0];
            peer.m_zdoQueue.RemoveAt(0);
            room -= pkg.Size();
            peer.m_rpc.Invoke("ZDOData", pkg);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendZDOToPeers2(float dt)
    {
        m_sendTimer += dt;
        if (m_sendTimer < 0.05f || ZNet.instance == null) return;
        m_sendTimer = 0f;
        foreach (ZNetPeer peer in ZNet.instance.GetPeers().ToArray()) SendZDOs(peer, false);
    }
}

// Stand-in of the game's ZNetView (plain: an object's ZDO and its RPC handlers, written from the plug-in's calls; not the game's code).
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    static readonly List<ZNetView> s_views = new();
    public ZDO m_zdo;
    public ZNet m_side;
    readonly Dictionary<string, Action<long, ZPackage>> m_functions = new();

    void Awake()
    {
        m_side = ZNet.instance;
        if (m_zdo == null || m_zdo.m_view != null)
        {
            m_zdo = ZDOMan.Add(transform.position, gameObject.name.Replace("(Clone)", "").GetStableHashCode());
            m_zdo.SetRotation(transform.rotation);
        }
        m_zdo.m_view = this;
        s_views.Add(this);
    }

    void OnDestroy()
    {
        s_views.Remove(this);
        if (m_zdo != null && ReferenceEquals(m_zdo.m_view, this)) ZDOMan.Remove(m_zdo);
    }

    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.GetOwner() == ZNet.GetUID();
    public ZDO GetZDO() => m_zdo;

    public void Register(string name, Action<long> f) => m_functions[name] = (s, p) => f(s);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = (s, p) => f(s, p.Read<T>());
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name] = (s, p) =>
    {
        T a = p.Read<T>();
        f(s, a, p.Read<U>());
    };

    public void InvokeRPC(long targetPeer, string method, params object[] parameters)
    {
        if (m_zdo == null) return;
        if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(targetPeer, m_zdo.m_uid, method, parameters);
        else HandleRPC(ZNet.GetUID(), method, ZPackage.Pack(parameters));
    }

    public void InvokeRPC(string method, params object[] parameters)
    {
        if (m_zdo != null) InvokeRPC(m_zdo.GetOwner(), method, parameters);
    }

    internal void HandleRPC(long sender, string method, ZPackage args)
    {
        if (m_functions.TryGetValue(method, out Action<long, ZPackage> f)) f(sender, args);
    }

    internal static ZNetView Find(ZDOID id)
    {
        ZNetView found = null;
        foreach (ZNetView v in s_views)
            if (v != null && v.m_zdo != null && v.m_zdo.m_uid == id && (found == null || v.m_side == ZNet.instance)) found = v;
        return found;
    }
}

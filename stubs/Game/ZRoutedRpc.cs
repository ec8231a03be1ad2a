// Stand-in of the game's ZRoutedRpc (plain routing over the peers' ZRpc, written from the plug-in's calls; not the game's code).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

public partial class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    readonly bool m_server;
    readonly Dictionary<string, Action<long, ZPackage>> m_functions = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ZRoutedRpc(bool server)
    {
        m_server = server;
        instance = this;
    }

    public void Register(string name, Action<long> f) => m_functions[name] = (s, p) => f(s);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = (s, p) => f(s, p.Read<T>());
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name] = (s, p) =>
    {
        T a = p.Read<T>();
        f(s, a, p.Read<U>());
    };

    long ServerUID() => m_server ? ZNet.GetUID() : ZNet.instance?.GetServerPeer()?.m_uid ?? Everybody;

    public void InvokeRoutedRPC(string methodName, params object[] parameters) =>
        InvokeRoutedRPC(ServerUID(), ZDOID.None, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) =>
        InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        ZPackage data = new();
        data.Write(ZNet.GetUID());
        data.Write(targetPeerID);
        data.Write(targetZDO);
        data.Write(methodName);
        data.Write(ZPackage.Pack(parameters));
        Route(data, null);
    }

    internal void Route(ZPackage data, ZRpc from)
    {
        data.SetPos(0);
        long sender = data.ReadLong(), target = data.ReadLong();
        long self = ZNet.GetUID();
        if (ZNet.instance != null)
            foreach (ZNetPeer peer in ZNet.instance.GetPeers().ToArray())
                if (peer.m_rpc != from && target != self &&
                    (m_server ? target == Everybody || target == peer.m_uid : from == null))
                    peer.m_rpc.Invoke("RoutedRPC", data);
        if (target != Everybody && target != self) return;
        ZDOID zdo = data.ReadZDOID();
        string method = data.ReadString();
        ZPackage args = data.ReadPackage();
        if (zdo.IsNone())
        {
            if (m_functions.TryGetValue(method, out Action<long, ZPackage> f)) f(sender, args);
        }
        else ZNetView.Find(zdo)?.HandleRPC(sender, method, args);
    }
}

// Stand-in of the game's ZNet, ZNetPeer and UserInfo (plain, written from the plug-in's calls; not the game's code).
// Host API, two sides in one process:
//   ZNet s = ZNet.Create(true, 1001), c = ZNet.Create(false, 2002);  one GameObject and UID each (a plain AddComponent<ZNet>() is a lone host)
//   ZNetPeer p = ZNet.Connect(s, c, "clientHost", "PlayerName");     in-memory socket pair; OnNewConnection(peer) runs on each side,
//                                                                    then the client sends its "PeerInfo" (its player name);
//                                                                    returns the server's peer of the client (set m_characterID/m_playerID)
//   ZNet.CreatePair(out s, out c)                                     Create(true, 1) + Create(false, 2) + Connect
//   ZRpc.Invoke, ZRoutedRpc.InvokeRoutedRPC and ZNetView.InvokeRPC(target, ...) queue a ZPackage for the other end (a call for
//   the own UID runs at once); ZNet.DeliverAll() delivers every queue until quiet (each ZNet.Update in the frame loop delivers its own).
//   While a side delivers, ZNet.instance, ZRoutedRpc.instance, ZDOMan.instance (and Player.m_localPlayer, when that side's
//   m_localPlayer is set) are that side's, so GetUID() is its UID and `sender` the caller's UID; they are restored after.
//   ZNet.Activate(side) makes a side current for the test's own calls; after Create the new side is current.
//   Activate a side before destroying it, so the ZNet.OnDestroy prefixes see it as ZNet.instance (leaving the server).
//   Disconnect/kick closes both socket ends; the far side drops the peer once it has delivered what was already queued.
//   ZDOs are one store shared by both sides (instant sync). m_adminList holds admin host names / user ids (UserInfo.GetLocalUser()).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class UserInfo
{
    public static UserInfo s_localUser = new() { UserId = "local" };
    public string UserId;
    public static UserInfo GetLocalUser() => s_localUser;
}

public partial class ZNetPeer
{
    public ZRpc m_rpc;
    public ISocket m_socket;
    public bool m_server;
    public long m_uid;
    public string m_playerName = "";
    public ZDOID m_characterID;
    public long m_playerID;
    public readonly List<ZPackage> m_zdoQueue = new();

    public ZNetPeer(ISocket socket, bool server)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
        m_server = server;
    }
}

public partial class ZNet : MonoBehaviour
{
    public static ZNet instance;
    static readonly List<ZNet> s_nets = new();
    static (bool server, long uid) s_next = (true, 0L);
    static long s_lastUid;
    public long m_uid;
    public bool m_isServer;
    public bool m_openServer;
    public long m_worldUID;
    public double m_netTime;
    public Player m_localPlayer;
    public ZRoutedRpc m_routedRpc;
    public ZDOMan m_zdoMan;
    public readonly List<string> m_adminList = new();
    public readonly List<string> m_commands = new();
    readonly List<ZNetPeer> m_peers = new();

    public static bool IsSinglePlayer => instance != null && instance.m_isServer && !instance.m_openServer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        (m_isServer, m_uid) = s_next;
        s_next = (true, 0L);
        if (m_uid == 0L) m_uid = ++s_lastUid;
        s_nets.Add(this);
        m_zdoMan = new ZDOMan();
        m_routedRpc = new ZRoutedRpc(m_isServer);
        Activate(this);
    }

    void Update()
    {
        m_netTime += Time.deltaTime;
        Deliver();
        Run(this, () => m_zdoMan.SendZDOToPeers2(Time.deltaTime));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        foreach (ZNetPeer peer in m_peers.ToArray()) Disconnect(peer);
        s_nets.Remove(this);
        if (!ReferenceEquals(instance, this)) return;
        instance = null;
        if (ZRoutedRpc.instance == m_routedRpc) ZRoutedRpc.instance = null;
        if (ZDOMan.instance == m_zdoMan) ZDOMan.instance = null;
    }

    public static long GetUID() => instance != null ? instance.m_uid : 0L;
    public bool IsServer() => m_isServer;
    public long GetWorldUID() => m_worldUID;
    public DateTime GetTime() => new DateTime(2000, 1, 1).AddTicks((long)(m_netTime * TimeSpan.TicksPerSecond));
    public double GetTimeSeconds() => m_netTime;
    public List<ZNetPeer> GetPeers() => m_peers;
    public List<ZNetPeer> GetConnectedPeers() => m_peers.Where(p => p.m_socket.IsConnected()).ToList();
    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.FirstOrDefault(p => p.m_server);
    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer)
    {
        peer.m_rpc.Register<string>("RemoteCommand", (rpc, command) => { if (m_isServer) InternalCommand(rpc, command); });
        peer.m_rpc.Register<string>("RemotePrint", (rpc, text) => Console.instance?.AddString(text));
        peer.m_rpc.Register<ZPackage>("RoutedRPC", (rpc, data) => ZRoutedRpc.instance?.Route(data, rpc));
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = m_peers.FirstOrDefault(p => p.m_rpc == rpc);
        if (m_isServer && peer != null) peer.m_playerName = pkg.ReadString();
    }

    public void RemoteCommand(string command)
    {
        if (m_isServer) InternalCommand(null, command);
        else GetServerPeer()?.m_rpc.Invoke("RemoteCommand", command);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InternalCommand(ZRpc rpc, string command) => m_commands.Add(command);

    public void RemotePrint(ZRpc rpc, string text)
    {
        if (rpc == null) Console.instance?.AddString(text);
        else rpc.Invoke("RemotePrint", text);
    }

    void InternalKick(ZNetPeer peer) => Disconnect(peer);

    public void Disconnect(ZNetPeer peer)
    {
        peer.m_socket.Close();
        m_peers.Remove(peer);
    }

    public static ZNet Create(bool server, long uid)
    {
        s_next = (server, uid);
        return new GameObject(server ? "ZNet server" : "ZNet client").AddComponent<ZNet>();
    }

    public static ZNetPeer Connect(ZNet server, ZNet client, string clientHost = "client", string playerName = "Player")
    {
        (ZLocalSocket onServer, ZLocalSocket onClient) = ZLocalSocket.CreatePair(clientHost, "server");
        ZNetPeer clientPeer = new(onServer, false) { m_uid = client.m_uid, m_playerName = playerName };
        ZNetPeer serverPeer = new(onClient, true) { m_uid = server.m_uid };
        server.m_openServer = true;
        server.m_peers.Add(clientPeer);
        client.m_peers.Add(serverPeer);
        Run(server, () => server.OnNewConnection(clientPeer));
        Run(client, () => client.OnNewConnection(serverPeer));
        ZPackage info = new();
        info.Write(playerName);
        serverPeer.m_rpc.Invoke("PeerInfo", info);
        return clientPeer;
    }

    public static ZNetPeer CreatePair(out ZNet server, out ZNet client)
    {
        server = Create(true, 1L);
        client = Create(false, 2L);
        return Connect(server, client);
    }

    public static void Activate(ZNet side)
    {
        instance = side;
        ZRoutedRpc.instance = side.m_routedRpc;
        ZDOMan.instance = side.m_zdoMan;
        if (side.m_localPlayer != null) Player.m_localPlayer = side.m_localPlayer;
    }

    static void Run(ZNet side, Action action)
    {
        ZNet net = instance;
        ZRoutedRpc routed = ZRoutedRpc.instance;
        ZDOMan zdoMan = ZDOMan.instance;
        Player player = Player.m_localPlayer;
        Activate(side);
        try { action(); }
        finally
        {
            instance = net;
            ZRoutedRpc.instance = routed;
            ZDOMan.instance = zdoMan;
            Player.m_localPlayer = player;
        }
    }

    public bool Deliver()
    {
        bool any = false;
        Run(this, () =>
        {
            foreach (ZNetPeer peer in m_peers.ToArray())
            {
                any |= peer.m_rpc.Update();
                if (!peer.m_socket.IsConnected()) m_peers.Remove(peer);
            }
        });
        return any;
    }

    public static void DeliverAll()
    {
        for (int i = 0; i < 1000; i++)
        {
            bool any = false;
            foreach (ZNet net in s_nets.ToArray()) any |= net.Deliver();
            if (!any) return;
        }
    }
}

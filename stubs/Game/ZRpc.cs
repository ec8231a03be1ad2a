// Stand-in of the game's ZRpc, ISocket and an in-memory socket pair (plain, written from the plug-in's calls; not the game's code).
using System;
using System.Collections.Generic;
using System.Linq;

public interface ISocket
{
    string GetHostName();
    int GetSendQueueSize();
    bool IsConnected();
    void Send(ZPackage pkg);
    ZPackage Recv();
    void Close();
}

public partial class ZLocalSocket : ISocket
{
    public string m_hostName;
    public int m_queueSize;
    internal ZLocalSocket m_other;
    readonly Queue<ZPackage> m_inbox = new();
    bool m_connected = true;

    public ZLocalSocket(string remoteHostName) => m_hostName = remoteHostName;

    public static (ZLocalSocket a, ZLocalSocket b) CreatePair(string hostOfB, string hostOfA)
    {
        ZLocalSocket a = new(hostOfB), b = new(hostOfA);
        a.m_other = b;
        b.m_other = a;
        return (a, b);
    }

    public string GetHostName() => m_hostName;
    public int GetSendQueueSize() => m_queueSize + (m_other?.m_inbox.Sum(p => p.Size()) ?? 0);
    public bool IsConnected() => m_connected;
    public void Send(ZPackage pkg) { if (m_connected && m_other != null) m_other.m_inbox.Enqueue(new ZPackage(pkg.GetArray())); }
    public ZPackage Recv() => m_inbox.Count > 0 ? m_inbox.Dequeue() : null;
    public void Close()
    {
        m_connected = false;
        if (m_other != null) m_other.m_connected = false;
    }
}

public partial class ZRpc
{
    readonly ISocket m_socket;
    readonly Dictionary<string, Action<ZRpc, ZPackage>> m_functions = new();

    public ZRpc(ISocket socket) => m_socket = socket;

    public ISocket GetSocket() => m_socket;

    public void Register(string name, Action<ZRpc> f) => m_functions[name] = (r, p) => f(r);
    public void Register<T>(string name, Action<ZRpc, T> f) => m_functions[name] = (r, p) => f(r, p.Read<T>());
    public void Register<T, U>(string name, Action<ZRpc, T, U> f) => m_functions[name] = (r, p) =>
    {
        T a = p.Read<T>();
        f(r, a, p.Read<U>());
    };

    public void Invoke(string method, params object[] parameters)
    {
        ZPackage pkg = ZPackage.Pack(parameters);
        ZPackage msg = new();
        msg.Write(method);
        msg.Write(pkg);
        m_socket.Send(msg);
    }

    public bool Update()
    {
        bool any = false;
        for (ZPackage msg = m_socket.Recv(); msg != null; msg = m_socket.Recv())
        {
            any = true;
            string method = msg.ReadString();
            if (m_functions.TryGetValue(method, out Action<ZRpc, ZPackage> f)) f(this, msg.ReadPackage());
        }
        return any;
    }
}

// Stand-in of the game's ZPackage (plain binary message buffer, written from the plug-in's calls; not the game's code).
using System;
using System.IO;
using UnityEngine;

public partial class ZPackage
{
    readonly MemoryStream m_stream = new();
    readonly BinaryWriter m_writer;
    readonly BinaryReader m_reader;
    int m_readPos;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this() => m_stream.Write(data, 0, data.Length);

    BinaryWriter W { get { m_stream.Position = m_stream.Length; return m_writer; } }

    T R<T>(Func<BinaryReader, T> read)
    {
        m_stream.Position = m_readPos;
        T v = read(m_reader);
        m_readPos = (int)m_stream.Position;
        return v;
    }

    public int Size() => (int)m_stream.Length;
    public byte[] GetArray() => m_stream.ToArray();
    public void SetPos(int pos) => m_readPos = pos;

    public void Write(int v) => W.Write(v);
    public void Write(uint v) => W.Write(v);
    public void Write(long v) => W.Write(v);
    public void Write(float v) => W.Write(v);
    public void Write(double v) => W.Write(v);
    public void Write(bool v) => W.Write(v);
    public void Write(string v) => W.Write(v ?? "");
    public void Write(byte[] v) { W.Write(v.Length); W.Write(v); }
    public void Write(ZPackage v) => Write(v.GetArray());
    public void Write(Vector3 v) { Write(v.x); Write(v.y); Write(v.z); }
    public void Write(Quaternion v) { Write(v.x); Write(v.y); Write(v.z); Write(v.w); }
    public void Write(ZDOID v) { Write(v.UserID); Write(v.ID); }

    public int ReadInt() => R(r => r.ReadInt32());
    public uint ReadUInt() => R(r => r.ReadUInt32());
    public long ReadLong() => R(r => r.ReadInt64());
    public float ReadSingle() => R(r => r.ReadSingle());
    public double ReadDouble() => R(r => r.ReadDouble());
    public bool ReadBool() => R(r => r.ReadBoolean());
    public string ReadString() => R(r => r.ReadString());
    public byte[] ReadByteArray() => R(r => r.ReadBytes(r.ReadInt32()));
    public ZPackage ReadPackage() => new(ReadByteArray());
    public Vector3 ReadVector3() => new(ReadSingle(), ReadSingle(), ReadSingle());
    public Quaternion ReadQuaternion() => new(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
    public ZDOID ReadZDOID() => new(ReadLong(), ReadUInt());

    internal static ZPackage Pack(object[] args)
    {
        ZPackage p = new();
        foreach (object o in args ?? []) p.WriteAny(o);
        return p;
    }

    internal void WriteAny(object o)
    {
        switch (o)
        {
            case int v: Write(v); break;
            case uint v: Write(v); break;
            case long v: Write(v); break;
            case float v: Write(v); break;
            case double v: Write(v); break;
            case bool v: Write(v); break;
            case string v: Write(v); break;
            case byte[] v: Write(v); break;
            case ZPackage v: Write(v); break;
            case Vector3 v: Write(v); break;
            case Quaternion v: Write(v); break;
            case ZDOID v: Write(v); break;
            default: throw new ArgumentException("ZPackage cannot carry " + (o?.GetType().Name ?? "null"));
        }
    }

    internal T Read<T>()
    {
        Type t = typeof(T);
        object v = t == typeof(int) ? ReadInt() : t == typeof(uint) ? ReadUInt() : t == typeof(long) ? ReadLong()
            : t == typeof(float) ? ReadSingle() : t == typeof(double) ? ReadDouble() : t == typeof(bool) ? ReadBool()
            : t == typeof(string) ? ReadString() : t == typeof(byte[]) ? ReadByteArray() : t == typeof(ZPackage) ? ReadPackage()
            : t == typeof(Vector3) ? ReadVector3() : t == typeof(Quaternion) ? ReadQuaternion() : t == typeof(ZDOID) ? ReadZDOID()
            : throw new ArgumentException("ZPackage cannot carry " + t.Name);
        return (T)v;
    }
}

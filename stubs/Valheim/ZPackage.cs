// Stand-in for Valheim's ZPackage (the game is not available here): written from this project's calls.
using System;
using System.IO;
using System.Text;
using UnityEngine;

public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_stream = new MemoryStream();
        m_writer = new BinaryWriter(m_stream, Encoding.UTF8, true);
        m_reader = new BinaryReader(m_stream, Encoding.UTF8, true);
    }

    public ZPackage(byte[] data) : this()
    {
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
    }

    public ZPackage(string base64) : this(Convert.FromBase64String(base64 ?? "")) { }

    public void Write(int v) { m_writer.Write(v); }
    public void Write(uint v) { m_writer.Write(v); }
    public void Write(long v) { m_writer.Write(v); }
    public void Write(ulong v) { m_writer.Write(v); }
    public void Write(float v) { m_writer.Write(v); }
    public void Write(double v) { m_writer.Write(v); }
    public void Write(bool v) { m_writer.Write(v); }
    public void Write(byte v) { m_writer.Write(v); }
    public void Write(string v) { m_writer.Write(v ?? ""); }
    public void Write(byte[] v) { v = v ?? Array.Empty<byte>(); m_writer.Write(v.Length); m_writer.Write(v); }
    public void Write(ZPackage v) { Write(v.GetArray()); }
    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }
    public void Write(Quaternion v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); m_writer.Write(v.w); }
    public void Write(ZDOID v) { m_writer.Write(v.UserID); m_writer.Write(v.ID); }

    public int ReadInt() { return m_reader.ReadInt32(); }
    public uint ReadUInt() { return m_reader.ReadUInt32(); }
    public long ReadLong() { return m_reader.ReadInt64(); }
    public ulong ReadULong() { return m_reader.ReadUInt64(); }
    public float ReadSingle() { return m_reader.ReadSingle(); }
    public double ReadDouble() { return m_reader.ReadDouble(); }
    public bool ReadBool() { return m_reader.ReadBoolean(); }
    public byte ReadByte() { return m_reader.ReadByte(); }
    public string ReadString() { return m_reader.ReadString(); }
    public byte[] ReadByteArray() { return m_reader.ReadBytes(m_reader.ReadInt32()); }
    public ZPackage ReadPackage() { return new ZPackage(ReadByteArray()); }
    public Vector3 ReadVector3() { return new Vector3(ReadSingle(), ReadSingle(), ReadSingle()); }
    public Quaternion ReadQuaternion() { return new Quaternion(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle()); }
    public ZDOID ReadZDOID() { long u = ReadLong(); return new ZDOID(u, ReadUInt()); }

    public int GetPos() { return (int)m_stream.Position; }
    public int Size() { return (int)m_stream.Length; }
    public byte[] GetArray() { return m_stream.ToArray(); }
    public string GetBase64() { return Convert.ToBase64String(GetArray()); }
}

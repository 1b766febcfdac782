// Stand-in for Valheim's ZDO, ZDOID and ZDOVars (the game is not available here): written from this project's calls.
using System;
using System.Collections.Generic;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    private readonly long m_userID;
    private readonly uint m_id;

    public ZDOID(long userID, uint id) { m_userID = userID; m_id = id; }

    public long UserID => m_userID;
    public uint ID => m_id;
    public bool IsNone() { return m_userID == 0L && m_id == 0u; }
    public bool Equals(ZDOID other) { return m_userID == other.m_userID && m_id == other.m_id; }
    public override bool Equals(object obj) { return obj is ZDOID o && Equals(o); }
    public override int GetHashCode() { return m_userID.GetHashCode() ^ ((int)m_id * 397); }
    public override string ToString() { return m_userID + ":" + m_id; }
}

public class ZDO
{
    public enum ObjectType { Default }

    // Stored values are keyed by (kind, key hash); the kind keeps an int and a long under one name apart.
    internal enum Kind { Int = 1, Long, Float, String, Vec3, Bytes }

    public ZDOID m_uid;
    public bool Persistent;
    public bool Distant;
    public ObjectType Type;
    public uint DataRevision;
    private int m_prefab;
    private long m_owner;
    private bool m_valid = true;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    internal readonly Dictionary<long, object> m_data = new Dictionary<long, object>();

    public ZDO(ZDOID uid, Vector3 position, int prefab)
    {
        m_uid = uid;
        m_position = position;
        m_prefab = prefab;
    }

    public bool IsValid() { return m_valid; }
    internal void Invalidate() { m_valid = false; }
    public int GetPrefab() { return m_prefab; }
    public long GetOwner() { return m_owner; }
    public void SetOwner(long uid) { m_owner = uid; }
    public bool IsOwner() { return m_owner == ZDOMan.GetSessionID(); }
    public Vector3 GetPosition() { return m_position; }
    public void SetPosition(Vector3 pos) { m_position = pos; }
    public Quaternion GetRotation() { return m_rotation; }
    public void SetRotation(Quaternion rot) { m_rotation = rot; }

    internal static long Slot(Kind kind, int hash) { return ((long)kind << 32) | (uint)hash; }

    internal void Put(Kind kind, int hash, object value)
    {
        long slot = Slot(kind, hash);
        if (m_data.TryGetValue(slot, out object old) && Equals(old, value)) return;
        m_data[slot] = value;
        DataRevision++;
    }

    private T Take<T>(Kind kind, int hash, T def)
    {
        return m_data.TryGetValue(Slot(kind, hash), out object v) ? (T)v : def;
    }

    public void Set(string name, int value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, long value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, float value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, bool value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, string value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, Vector3 value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, byte[] value) { Set(name.GetStableHashCode(), value); }
    public void Set(int hash, int value) { Put(Kind.Int, hash, value); }
    public void Set(int hash, long value) { Put(Kind.Long, hash, value); }
    public void Set(int hash, float value) { Put(Kind.Float, hash, value); }
    public void Set(int hash, bool value) { Put(Kind.Int, hash, value ? 1 : 0); }
    public void Set(int hash, string value) { Put(Kind.String, hash, value ?? ""); }
    public void Set(int hash, Vector3 value) { Put(Kind.Vec3, hash, value); }
    public void Set(int hash, byte[] value) { Put(Kind.Bytes, hash, value); }

    public int GetInt(string name, int def = 0) { return GetInt(name.GetStableHashCode(), def); }
    public long GetLong(string name, long def = 0L) { return GetLong(name.GetStableHashCode(), def); }
    public float GetFloat(string name, float def = 0f) { return GetFloat(name.GetStableHashCode(), def); }
    public bool GetBool(string name, bool def = false) { return GetBool(name.GetStableHashCode(), def); }
    public string GetString(string name, string def = "") { return GetString(name.GetStableHashCode(), def); }
    public Vector3 GetVec3(string name, Vector3 def) { return GetVec3(name.GetStableHashCode(), def); }
    public byte[] GetByteArray(string name, byte[] def = null) { return GetByteArray(name.GetStableHashCode(), def); }
    public int GetInt(int hash, int def = 0) { return Take(Kind.Int, hash, def); }
    public long GetLong(int hash, long def = 0L) { return Take(Kind.Long, hash, def); }
    public float GetFloat(int hash, float def = 0f) { return Take(Kind.Float, hash, def); }
    public bool GetBool(int hash, bool def = false) { return Take(Kind.Int, hash, def ? 1 : 0) != 0; }
    public string GetString(int hash, string def = "") { return Take(Kind.String, hash, def); }
    public Vector3 GetVec3(int hash, Vector3 def) { return Take(Kind.Vec3, hash, def); }
    public byte[] GetByteArray(int hash, byte[] def = null) { return Take(Kind.Bytes, hash, def); }

    internal void Save(ZPackage pkg)
    {
        pkg.Write(m_uid);
        pkg.Write(m_prefab);
        pkg.Write(m_position);
        pkg.Write(m_rotation);
        pkg.Write((int)Type);
        pkg.Write(Distant);
        pkg.Write(m_data.Count);
        foreach (KeyValuePair<long, object> kv in m_data)
        {
            pkg.Write(kv.Key);
            switch ((Kind)(kv.Key >> 32))
            {
                case Kind.Int: pkg.Write((int)kv.Value); break;
                case Kind.Long: pkg.Write((long)kv.Value); break;
                case Kind.Float: pkg.Write((float)kv.Value); break;
                case Kind.String: pkg.Write((string)kv.Value); break;
                case Kind.Vec3: pkg.Write((Vector3)kv.Value); break;
                case Kind.Bytes: pkg.Write((byte[])kv.Value); break;
            }
        }
    }

    internal static ZDO Load(ZPackage pkg)
    {
        ZDOID uid = pkg.ReadZDOID();
        int prefab = pkg.ReadInt();
        ZDO z = new ZDO(uid, pkg.ReadVector3(), prefab) { m_rotation = pkg.ReadQuaternion(), Persistent = true };
        z.Type = (ObjectType)pkg.ReadInt();
        z.Distant = pkg.ReadBool();
        int n = pkg.ReadInt();
        for (int i = 0; i < n; i++)
        {
            long slot = pkg.ReadLong();
            object v;
            switch ((Kind)(slot >> 32))
            {
                case Kind.Int: v = pkg.ReadInt(); break;
                case Kind.Long: v = pkg.ReadLong(); break;
                case Kind.Float: v = pkg.ReadSingle(); break;
                case Kind.String: v = pkg.ReadString(); break;
                case Kind.Vec3: v = pkg.ReadVector3(); break;
                default: v = pkg.ReadByteArray(); break;
            }
            z.m_data[slot] = v;
        }
        return z;
    }
}

public static class ZDOVars
{
    public static readonly int s_text = "text".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_state = "state".GetStableHashCode();
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_modelIndex = "ModelIndex".GetStableHashCode();
    public static readonly int s_skinColor = "SkinColor".GetStableHashCode();
    public static readonly int s_hairColor = "HairColor".GetStableHashCode();
    public static readonly int s_hairItem = "HairItem".GetStableHashCode();
    public static readonly int s_beardItem = "BeardItem".GetStableHashCode();
    public static readonly int s_chestItem = "ChestItem".GetStableHashCode();
    public static readonly int s_legItem = "LegItem".GetStableHashCode();
}

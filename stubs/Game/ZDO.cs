// Stand-in for the game: a networked object record (ZDO) and its id (ZDOID).
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    public long UserID;
    public uint ID;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool Equals(ZDOID o) => UserID == o.UserID && ID == o.ID;
    public override bool Equals(object o) => o is ZDOID z && Equals(z);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID * 486187739;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public class ZDO
{
    public enum ObjectType { Default, Prioritized, Solid, Terrain }

    public ZDOID m_uid;
    public float m_tempSortValue;
    public bool Created;
    public uint DataRevision;
    long m_owner;
    int m_prefab;
    bool m_distant;
    bool m_valid = true;
    ObjectType m_type;
    Vector3 m_position;
    Quaternion m_rotation = Quaternion.identity;
    Vector2s m_sector;
    readonly Dictionary<int, object> m_data = new Dictionary<int, object>();

    public ZDO(ZDOID uid, Vector3 position)
    {
        m_uid = uid;
        m_position = position;
        m_sector = ZoneSystem.GetZone(position);
    }

    public bool IsValid() => m_valid;
    public void Invalidate() => m_valid = false;
    public long GetOwner() => m_owner;
    public bool IsOwner() => m_owner != 0L && ZDOMan.instance != null && m_owner == ZDOMan.instance.m_sessionID;
    public void SetOwner(long uid) { if (m_owner != uid) { m_owner = uid; DataRevision++; } }
    public int GetPrefab() => m_prefab;
    public Vector3 GetPosition() => m_position;
    public Quaternion GetRotation() => m_rotation;
    public Vector2s GetSector() => m_sector;
    public bool Distant => m_distant;
    public ObjectType Type => m_type;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPrefab(int prefab) { if (m_prefab != prefab) { m_prefab = prefab; DataRevision++; } }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetDistant(bool distant) => m_distant = distant;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetType(ObjectType type) => m_type = type;

    public void SetRotation(Quaternion rot) { if (rot != m_rotation) { m_rotation = rot; DataRevision++; } }

    public void SetPosition(Vector3 pos)
    {
        if (pos == m_position) return;
        m_position = pos;
        DataRevision++;
        Vector2s sector = ZoneSystem.GetZone(pos);
        if (sector == m_sector) return;
        if (ZDOMan.instance != null) ZDOMan.instance.RemoveFromSector(this, m_sector);
        m_sector = sector;
        if (ZDOMan.instance != null) ZDOMan.instance.AddToSector(this, sector);
    }

    public void Set(string name, float value) => SetData(name, value);
    public void Set(string name, int value) => SetData(name, value);
    public void Set(string name, long value) => SetData(name, value);
    public void Set(string name, bool value) => SetData(name, value);
    public void Set(string name, string value) => SetData(name, value);
    public void Set(string name, Vector3 value) => SetData(name, value);
    public float GetFloat(string name, float defaultValue = 0f) => GetData(name, defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetData(name, defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetData(name, defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetData(name, defaultValue);
    public string GetString(string name, string defaultValue = "") => GetData(name, defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetData(name, defaultValue);
    public bool HasData(string name) => m_data.ContainsKey(name.GetStableHashCode());

    void SetData(string name, object value)
    {
        int key = name.GetStableHashCode();
        if (m_data.TryGetValue(key, out object old) && Equals(old, value)) return;
        m_data[key] = value;
        DataRevision++;
    }

    T GetData<T>(string name, T defaultValue) => m_data.TryGetValue(name.GetStableHashCode(), out object v) && v is T t ? t : defaultValue;

    public void Save(BinaryWriter w)
    {
        w.Write(m_uid.UserID); w.Write(m_uid.ID); w.Write(m_prefab); w.Write(m_owner);
        w.Write((int)m_type); w.Write(m_distant);
        w.Write(m_position.x); w.Write(m_position.y); w.Write(m_position.z);
        w.Write(m_rotation.x); w.Write(m_rotation.y); w.Write(m_rotation.z); w.Write(m_rotation.w);
        w.Write(m_data.Count);
        foreach (var kv in m_data)
        {
            w.Write(kv.Key);
            switch (kv.Value)
            {
                case float f: w.Write((byte)0); w.Write(f); break;
                case int i: w.Write((byte)1); w.Write(i); break;
                case long l: w.Write((byte)2); w.Write(l); break;
                case bool b: w.Write((byte)3); w.Write(b); break;
                case string s: w.Write((byte)4); w.Write(s); break;
                case Vector3 v: w.Write((byte)5); w.Write(v.x); w.Write(v.y); w.Write(v.z); break;
            }
        }
    }
}

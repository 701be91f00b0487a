// Stands in for the game's ZDO: a networked object's data. Values are kept by type and by the
// stable hash of their name (a bool as an int), with the prefab hash, position, rotation and
// owning peer.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZDO
{
    public ZDOID m_uid;
    private int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private long m_owner;
    private readonly Dictionary<Type, Dictionary<int, object>> m_values = new Dictionary<Type, Dictionary<int, object>>();

    public ZDO(ZDOID id, Vector3 position)
    {
        m_uid = id;
        m_position = position;
    }

    public bool Persistent { get; set; }

    public int GetPrefab() => m_prefab;

    public void SetPrefab(int prefab) => m_prefab = prefab;

    public Vector3 GetPosition() => m_position;

    public void SetPosition(Vector3 position) => m_position = position;

    public Quaternion GetRotation() => m_rotation;

    public void SetRotation(Quaternion rotation) => m_rotation = rotation;

    public long GetOwner() => m_owner;

    public void SetOwner(long uid) => m_owner = uid;

    public bool HasOwner() => m_owner != 0L;

    public bool IsOwner() => m_owner != 0L && m_owner == ZDOMan.GetSessionID();

    private T Read<T>(int hash, T defaultValue)
    {
        return m_values.TryGetValue(typeof(T), out var values) && values.TryGetValue(hash, out object value)
            ? (T)value : defaultValue;
    }

    private void Write<T>(int hash, T value)
    {
        if (!m_values.TryGetValue(typeof(T), out var values))
        {
            m_values[typeof(T)] = values = new Dictionary<int, object>();
        }
        values[hash] = value;
    }

    /// <summary>
    /// Writes at once for any caller: okForNotOwner is ignored and no data revision is counted. The
    /// game's ZDO, by contrast, bumps a revision on a change so that it is sent to other peers.
    /// </summary>
    public void Set(int hash, int value, bool okForNotOwner = false) => Write(hash, value);

    public void Set(int hash, float value) => Write(hash, value);

    public void Set(int hash, bool value) => Write(hash, value ? 1 : 0);

    public void Set(int hash, long value) => Write(hash, value);

    public void Set(int hash, string value) => Write(hash, value);

    public void Set(int hash, Vector3 value) => Write(hash, value);

    public void Set(int hash, Quaternion value) => Write(hash, value);

    public void Set(int hash, byte[] value) => Write(hash, value);

    public void Set(int hash, ZDOID value) => Write(hash, value);

    public void Set(string name, int value, bool okForNotOwner = false) => Write(name.GetStableHashCode(), value);

    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);

    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);

    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);

    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);

    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);

    public void Set(string name, Quaternion value) => Set(name.GetStableHashCode(), value);

    public void Set(string name, byte[] value) => Set(name.GetStableHashCode(), value);

    public void Set(string name, ZDOID value) => Set(name.GetStableHashCode(), value);

    public int GetInt(int hash, int defaultValue = 0) => Read(hash, defaultValue);

    public float GetFloat(int hash, float defaultValue = 0f) => Read(hash, defaultValue);

    public bool GetBool(int hash, bool defaultValue = false) => Read(hash, defaultValue ? 1 : 0) != 0;

    public long GetLong(int hash, long defaultValue = 0L) => Read(hash, defaultValue);

    public string GetString(int hash, string defaultValue = "") => Read(hash, defaultValue);

    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Read(hash, defaultValue);

    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => Read(hash, defaultValue);

    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => Read(hash, defaultValue);

    public ZDOID GetZDOID(int hash) => Read(hash, ZDOID.None);

    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);

    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);

    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);

    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);

    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);

    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);

    public Quaternion GetQuaternion(string name, Quaternion defaultValue) => GetQuaternion(name.GetStableHashCode(), defaultValue);

    public byte[] GetByteArray(string name, byte[] defaultValue = null) => GetByteArray(name.GetStableHashCode(), defaultValue);

    public ZDOID GetZDOID(string name) => GetZDOID(name.GetStableHashCode());
}

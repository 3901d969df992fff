// Stand-in for the game's ZDOs (networked object records), their ids, the key names and the side
// store that holds each ZDO's typed values.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0U);

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }

    public bool IsNone() => UserID == 0L && ID == 0U;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public override string ToString() => UserID + ":" + ID;
}

public static class ZDOVars
{
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_velHash = "vel".GetStableHashCode();
    public static readonly int s_bodyVelocity = "body_vel".GetStableHashCode();
    public static readonly int s_tiltrot = "tiltrot".GetStableHashCode();
    public static readonly int s_rotation = "rotation".GetStableHashCode();
    public static readonly int s_scaleHash = "scale".GetStableHashCode();
    public static readonly int s_playerName = "playerName".GetStableHashCode();
    public static readonly int s_forward = "forward".GetStableHashCode();
}

public static class ZDOExtraData
{
    public sealed class Store<T>
    {
        private readonly Dictionary<ZDOID, Dictionary<int, T>> m_values = new Dictionary<ZDOID, Dictionary<int, T>>();

        public Dictionary<int, T> Get(ZDOID id) => m_values.TryGetValue(id, out Dictionary<int, T> values) ? values : null;

        public bool TryGet(ZDOID id, int hash, out T value)
        {
            value = default;
            return m_values.TryGetValue(id, out Dictionary<int, T> values) && values.TryGetValue(hash, out value);
        }

        public void Set(ZDOID id, int hash, T value)
        {
            if (!m_values.TryGetValue(id, out Dictionary<int, T> values))
                m_values[id] = values = new Dictionary<int, T>();
            values[hash] = value;
        }

        public void Remove(ZDOID id) => m_values.Remove(id);

        public void Fill(ZDOID id, ref List<KeyValuePair<int, T>> list, bool clear)
        {
            list ??= new List<KeyValuePair<int, T>>();
            if (clear)
                list.Clear();
            if (m_values.TryGetValue(id, out Dictionary<int, T> values))
                list.AddRange(values);
        }
    }

    public static readonly Store<float> s_floats = new Store<float>();
    public static readonly Store<Vector3> s_vec3 = new Store<Vector3>();
    public static readonly Store<Quaternion> s_quats = new Store<Quaternion>();
    public static readonly Store<int> s_ints = new Store<int>();
    public static readonly Store<long> s_longs = new Store<long>();
    public static readonly Store<string> s_strings = new Store<string>();
    public static readonly Store<byte[]> s_byteArrays = new Store<byte[]>();

    // Every value of one ZDO, one list per value type.
    public static void GetAllData(ZDOID id, ref List<KeyValuePair<int, float>> floats, ref List<KeyValuePair<int, Vector3>> vecs,
        ref List<KeyValuePair<int, Quaternion>> quats, ref List<KeyValuePair<int, int>> ints, ref List<KeyValuePair<int, long>> longs,
        ref List<KeyValuePair<int, string>> strings, ref List<KeyValuePair<int, byte[]>> byteArrays, bool clear)
    {
        s_floats.Fill(id, ref floats, clear);
        s_vec3.Fill(id, ref vecs, clear);
        s_quats.Fill(id, ref quats, clear);
        s_ints.Fill(id, ref ints, clear);
        s_longs.Fill(id, ref longs, clear);
        s_strings.Fill(id, ref strings, clear);
        s_byteArrays.Fill(id, ref byteArrays, clear);
    }
}

public class ZDO
{
    public ZDOID m_uid;
    private Vector3 m_position;
    private int m_prefab;
    private long m_owner;

    public ZDO(ZDOID id, Vector3 position, int prefab, long owner)
    {
        m_uid = id;
        m_position = position;
        m_prefab = prefab;
        m_owner = owner;
    }

    public ushort OwnerRevision { get; private set; }
    public uint DataRevision { get; private set; }

    public int GetPrefab() => m_prefab;
    public Vector3 GetPosition() => m_position;
    public long GetOwner() => m_owner;
    public bool HasOwner() => m_owner != 0L;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();

    public void SetOwner(long uid)
    {
        if (m_owner == uid)
            return;
        m_owner = uid;
        OwnerRevision++;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPosition(Vector3 pos)
    {
        if (m_position == pos)
            return;
        m_position = pos;
        DataRevision++;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Set(int hash, Vector3 value)
    {
        // Every Set bumps DataRevision even when the stored value is unchanged, so each call makes
        // the ZDO due for sending again; the game bumps it only when the value changes.
        ZDOExtraData.s_vec3.Set(m_uid, hash, value);
        DataRevision++;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Set(int hash, Quaternion value)
    {
        ZDOExtraData.s_quats.Set(m_uid, hash, value);
        DataRevision++;
    }

    public void Set(int hash, float value)
    {
        ZDOExtraData.s_floats.Set(m_uid, hash, value);
        DataRevision++;
    }

    public void Set(int hash, string value)
    {
        ZDOExtraData.s_strings.Set(m_uid, hash, value);
        DataRevision++;
    }

    public Vector3 GetVec3(int hash, Vector3 defaultValue) =>
        ZDOExtraData.s_vec3.TryGet(m_uid, hash, out Vector3 value) ? value : defaultValue;

    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) =>
        ZDOExtraData.s_quats.TryGet(m_uid, hash, out Quaternion value) ? value : defaultValue;

    public void Serialize(ZPackage pkg)
    {
        // The stub's own layout: position, prefab, owner, both revisions, then one count-prefixed
        // group of hash and value pairs per value type. The game's ZDO uses a packed format with
        // flags, sector and rotation, so the two are not byte-compatible.
        pkg.Write(m_position);
        pkg.Write(m_prefab);
        pkg.Write(m_owner);
        pkg.Write((int)OwnerRevision);
        pkg.Write(DataRevision);
        WriteGroup(ZDOExtraData.s_floats.Get(m_uid), pkg, v => pkg.Write(v));
        WriteGroup(ZDOExtraData.s_vec3.Get(m_uid), pkg, v => pkg.Write(v));
        WriteGroup(ZDOExtraData.s_quats.Get(m_uid), pkg, v => pkg.Write(v));
        WriteGroup(ZDOExtraData.s_ints.Get(m_uid), pkg, v => pkg.Write(v));
        WriteGroup(ZDOExtraData.s_longs.Get(m_uid), pkg, v => pkg.Write(v));
        WriteGroup(ZDOExtraData.s_strings.Get(m_uid), pkg, v => pkg.Write(v));
        WriteGroup(ZDOExtraData.s_byteArrays.Get(m_uid), pkg, v => pkg.Write(v));
    }

    public void Deserialize(ZPackage pkg)
    {
        m_position = pkg.ReadVector3();
        m_prefab = pkg.ReadInt();
        m_owner = pkg.ReadLong();
        OwnerRevision = (ushort)pkg.ReadInt();
        DataRevision = pkg.ReadUInt();
        ReadGroup(ZDOExtraData.s_floats, pkg, pkg.ReadSingle);
        ReadGroup(ZDOExtraData.s_vec3, pkg, pkg.ReadVector3);
        ReadGroup(ZDOExtraData.s_quats, pkg, pkg.ReadQuaternion);
        ReadGroup(ZDOExtraData.s_ints, pkg, pkg.ReadInt);
        ReadGroup(ZDOExtraData.s_longs, pkg, pkg.ReadLong);
        ReadGroup(ZDOExtraData.s_strings, pkg, pkg.ReadString);
        ReadGroup(ZDOExtraData.s_byteArrays, pkg, pkg.ReadByteArray);
    }

    private static void WriteGroup<T>(Dictionary<int, T> values, ZPackage pkg, Action<T> write)
    {
        pkg.Write(values?.Count ?? 0);
        if (values == null)
            return;
        foreach (KeyValuePair<int, T> value in values)
        {
            pkg.Write(value.Key);
            write(value.Value);
        }
    }

    private void ReadGroup<T>(ZDOExtraData.Store<T> store, ZPackage pkg, Func<T> read)
    {
        store.Remove(m_uid);
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
            store.Set(m_uid, pkg.ReadInt(), read());
    }
}

// Stand-in for the game's network and persistence layer: packages, object data (ZDO), the object manager,
// the session (ZNet), connections (ZRpc, ZNetPeer), routed RPCs and network views. Server and local client
// are one process here: routed RPCs to this peer or to everybody are handled at once, and go to connected
// peers (if any) through their ZRpc.
//
// Routed RPC message (ZRoutedRpc.RPC_RoutedRPC's package, read by Core's RoutedSender.TryPeek):
//   long msgID, long senderPeerID, long targetPeerID, ZDOID targetZDO (long userID, uint id),
//   int methodHash, then the parameters as one nested ZPackage (int length + bytes).
// ZPackage is little-endian (BinaryWriter); strings are 7-bit-length-prefixed UTF-8.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using UnityEngine;

/// <summary>
/// Carries networked object data and messages inside one process. ZPackage is the byte buffer that
/// every record and RPC is written into, ZDO holds one object's keyed values, and ZDOMan owns all
/// ZDOs and runs the save: PrepareSave takes a snapshot and SaveChunks writes it and then clears
/// it, so they must run in that order. RpcMethod packs and unpacks handler parameters by type, and
/// ZRpc hands packages straight to its connected end. ZRoutedRpc wraps calls with sender, target
/// and object id and passes object-targeted calls to the matching ZNetView. ZNet ties the manager,
/// routed RPCs and peers together.
/// </summary>
public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() { m_writer = new BinaryWriter(m_stream); m_reader = new BinaryReader(m_stream); }
    public ZPackage(byte[] data) : this() { Load(data); }

    public void Load(byte[] data) { Clear(); m_writer.Write(data); m_stream.Position = 0; }
    public void Clear() { m_stream.SetLength(0); m_stream.Position = 0; }
    public byte[] GetArray() => m_stream.ToArray();
    public int GetPos() => (int)m_stream.Position;
    public void SetPos(int pos) => m_stream.Position = pos;
    public int Size() => (int)m_stream.Length;

    public void Write(bool data) => m_writer.Write(data);
    public void Write(byte data) => m_writer.Write(data);
    public void Write(short data) => m_writer.Write(data);
    public void Write(ushort data) => m_writer.Write(data);
    public void Write(int data) => m_writer.Write(data);
    public void Write(uint data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(ulong data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(double data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? "");
    public void Write(byte[] array) { m_writer.Write(array.Length); m_writer.Write(array); }
    public void Write(ZPackage pkg) => Write(pkg.GetArray());
    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }
    public void Write(Quaternion q) { m_writer.Write(q.x); m_writer.Write(q.y); m_writer.Write(q.z); m_writer.Write(q.w); }
    public void Write(Vector2i v) { m_writer.Write(v.x); m_writer.Write(v.y); }
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }

    public bool ReadBool() => m_reader.ReadBoolean();
    public byte ReadByte() => m_reader.ReadByte();
    public short ReadShort() => m_reader.ReadInt16();
    public ushort ReadUShort() => m_reader.ReadUInt16();
    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public ulong ReadULong() => m_reader.ReadUInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public string ReadString() => m_reader.ReadString();
    public byte[] ReadByteArray()
    {
        int length = m_reader.ReadInt32();
        if (length < 0 || length > m_stream.Length - m_stream.Position) throw new EndOfStreamException("Byte array runs past the package end");
        return m_reader.ReadBytes(length);
    }
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());
    public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
    public Quaternion ReadQuaternion() => new Quaternion(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
    public Vector2i ReadVector2i() => new Vector2i(ReadInt(), ReadInt());
    public ZDOID ReadZDOID() => new ZDOID(ReadLong(), ReadUInt());
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public long UserID { get; }
    public uint ID { get; }
    public bool IsNone() => UserID == 0L && ID == 0u;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() * 397 ^ ID.GetHashCode();
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

/// <summary>One networked object's data: typed values by key hash, prefab, position, rotation and owner.</summary>
public class ZDO
{
    public ZDOID m_uid;
    public int m_prefab;
    public bool m_persistent = true;
    /// <summary>Advanced by every data change.</summary>
    public uint DataRevision { get; set; }
    public uint OwnerRevision { get; set; }
    private long m_owner;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    internal Dictionary<int, float> m_floats = new Dictionary<int, float>();
    internal Dictionary<int, int> m_ints = new Dictionary<int, int>();
    internal Dictionary<int, long> m_longs = new Dictionary<int, long>();
    internal Dictionary<int, string> m_strings = new Dictionary<int, string>();
    internal Dictionary<int, byte[]> m_byteArrays = new Dictionary<int, byte[]>();
    internal Dictionary<int, Vector3> m_vec3 = new Dictionary<int, Vector3>();
    internal Dictionary<int, Quaternion> m_quats = new Dictionary<int, Quaternion>();

    public ZDO() { }
    public ZDO(ZDOID id, Vector3 position) { m_uid = id; m_position = position; }

    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) { m_prefab = prefab; DataRevision++; }
    public Vector3 GetPosition() => m_position;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rotation) => m_rotation = rotation;

    public long GetOwner() => m_owner;
    public bool HasOwner() => m_owner != 0L;
    public bool IsOwner() => m_owner != 0L && m_owner == ZDOMan.GetSessionID();
    public bool IsValid() => ZDOMan.instance != null && ZDOMan.instance.GetZDO(m_uid) == this;
    public void SetOwner(long uid) { if (m_owner != uid) SetOwnerInternal(uid); }
    public void SetOwnerInternal(long uid) { m_owner = uid; OwnerRevision++; }

    private static T Get<T>(Dictionary<int, T> map, int hash, T defaultValue) => map.TryGetValue(hash, out T value) ? value : defaultValue;
    private void Put<T>(Dictionary<int, T> map, int hash, T value) { map[hash] = value; DataRevision++; }
    private bool Drop<T>(Dictionary<int, T> map, int hash) { if (!map.Remove(hash)) return false; DataRevision++; return true; }

    public float GetFloat(int hash, float defaultValue = 0f) => Get(m_floats, hash, defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Get(m_ints, hash, defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Get(m_longs, hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => m_ints.TryGetValue(hash, out int value) ? value != 0 : defaultValue;
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => Get(m_strings, hash, defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => Get(m_byteArrays, hash, defaultValue);
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => GetByteArray(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Get(m_vec3, hash, defaultValue);
    public ZDOID GetZDOID(string name) => GetZDOID(GetHashZDOID(name));
    public ZDOID GetZDOID(KeyValuePair<int, int> hashes) => new ZDOID(GetLong(hashes.Key), (uint)GetLong(hashes.Value));
    /// <summary>The two keys a ZDOID is stored under: its user id and its id, each as a long.</summary>
    public static KeyValuePair<int, int> GetHashZDOID(string name) =>
        new KeyValuePair<int, int>((name + "_u").GetStableHashCode(), (name + "_i").GetStableHashCode());

    public void Set(int hash, float value) => Put(m_floats, hash, value);
    public void Set(int hash, int value, bool okForNotOwner = false) => Put(m_ints, hash, value);
    public void Set(int hash, long value) => Put(m_longs, hash, value);
    public void Set(int hash, bool value) => Put(m_ints, hash, value ? 1 : 0);
    public void Set(int hash, string value) => Put(m_strings, hash, value);
    public void Set(int hash, byte[] value) => Put(m_byteArrays, hash, value);
    public void Set(int hash, Vector3 value) => Put(m_vec3, hash, value);
    public void Set(KeyValuePair<int, int> hashes, ZDOID id) { Set(hashes.Key, id.UserID); Set(hashes.Value, (long)id.ID); }
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, ZDOID id) => Set(GetHashZDOID(name), id);

    public bool RemoveString(int hash) => Drop(m_strings, hash);

    internal bool Has(ZDOExtraData.Type type, int hash)
    {
        switch (type)
        {
            case ZDOExtraData.Type.Float: return m_floats.ContainsKey(hash);
            case ZDOExtraData.Type.Int: return m_ints.ContainsKey(hash);
            case ZDOExtraData.Type.Long: return m_longs.ContainsKey(hash);
            case ZDOExtraData.Type.String: return m_strings.ContainsKey(hash);
            case ZDOExtraData.Type.ByteArray: return m_byteArrays.ContainsKey(hash);
            case ZDOExtraData.Type.Vec3: return m_vec3.ContainsKey(hash);
            default: return m_quats.ContainsKey(hash);
        }
    }

    /// <summary>A detached copy (a save snapshot): same id, prefab, pose, owner and values.</summary>
    internal ZDO Copy()
    {
        var copy = (ZDO)MemberwiseClone();
        copy.m_floats = new Dictionary<int, float>(m_floats); copy.m_ints = new Dictionary<int, int>(m_ints);
        copy.m_longs = new Dictionary<int, long>(m_longs); copy.m_strings = new Dictionary<int, string>(m_strings);
        copy.m_byteArrays = new Dictionary<int, byte[]>(m_byteArrays); copy.m_vec3 = new Dictionary<int, Vector3>(m_vec3);
        copy.m_quats = new Dictionary<int, Quaternion>(m_quats);
        return copy;
    }

    /// <summary>Prefab, pose, owner and every value; the id is written by the caller.</summary>
    public void Serialize(ZPackage pkg)
    {
        pkg.Write(m_prefab); pkg.Write(m_position); pkg.Write(m_rotation); pkg.Write(m_owner); pkg.Write(m_persistent);
        pkg.Write(m_floats.Count); foreach (var p in m_floats) { pkg.Write(p.Key); pkg.Write(p.Value); }
        pkg.Write(m_ints.Count); foreach (var p in m_ints) { pkg.Write(p.Key); pkg.Write(p.Value); }
        pkg.Write(m_longs.Count); foreach (var p in m_longs) { pkg.Write(p.Key); pkg.Write(p.Value); }
        pkg.Write(m_strings.Count); foreach (var p in m_strings) { pkg.Write(p.Key); pkg.Write(p.Value); }
        pkg.Write(m_byteArrays.Count); foreach (var p in m_byteArrays) { pkg.Write(p.Key); pkg.Write(p.Value); }
        pkg.Write(m_vec3.Count); foreach (var p in m_vec3) { pkg.Write(p.Key); pkg.Write(p.Value); }
        pkg.Write(m_quats.Count); foreach (var p in m_quats) { pkg.Write(p.Key); pkg.Write(p.Value); }
    }

    public void Deserialize(ZPackage pkg)
    {
        m_prefab = pkg.ReadInt(); m_position = pkg.ReadVector3(); m_rotation = pkg.ReadQuaternion(); m_owner = pkg.ReadLong();
        m_persistent = pkg.ReadBool();
        m_floats.Clear(); for (int n = pkg.ReadInt(); n > 0; n--) m_floats[pkg.ReadInt()] = pkg.ReadSingle();
        m_ints.Clear(); for (int n = pkg.ReadInt(); n > 0; n--) m_ints[pkg.ReadInt()] = pkg.ReadInt();
        m_longs.Clear(); for (int n = pkg.ReadInt(); n > 0; n--) m_longs[pkg.ReadInt()] = pkg.ReadLong();
        m_strings.Clear(); for (int n = pkg.ReadInt(); n > 0; n--) m_strings[pkg.ReadInt()] = pkg.ReadString();
        m_byteArrays.Clear(); for (int n = pkg.ReadInt(); n > 0; n--) m_byteArrays[pkg.ReadInt()] = pkg.ReadByteArray();
        m_vec3.Clear(); for (int n = pkg.ReadInt(); n > 0; n--) m_vec3[pkg.ReadInt()] = pkg.ReadVector3();
        m_quats.Clear(); for (int n = pkg.ReadInt(); n > 0; n--) m_quats[pkg.ReadInt()] = pkg.ReadQuaternion();
        DataRevision++;
    }
}

/// <summary>Key hashes of values the game keeps on ZDOs.</summary>
public static class ZDOVars
{
    public static readonly int s_animationSpeed = "animSpeed".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_dead = "dead".GetStableHashCode();
    public static readonly int s_dodgeinv = "dodgeinv".GetStableHashCode();
    public static readonly int s_escape = "escape".GetStableHashCode();
    public static readonly int s_follow = "follow".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_item = "item".GetStableHashCode();
    public static readonly int s_itemData = "itemData".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_leftItem = "leftItem".GetStableHashCode();
    public static readonly int s_rightItem = "rightItem".GetStableHashCode();
    public static readonly int s_plantTime = "plantTime".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_rodOwner = "rodOwner".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_addedDefaultItems = "addedDefaultItems".GetStableHashCode();
    public static readonly int s_picked = "picked".GetStableHashCode();
    public static readonly int s_pickedTime = "pickedTime".GetStableHashCode();
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_lastTime = "lastTime".GetStableHashCode();
    public static readonly int s_bait = "bait".GetStableHashCode();
    public static readonly int s_cheated = "cheated".GetStableHashCode();
    public static readonly int s_enabled = "enabled".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
}

/// <summary>Save-time value tables and key lookups over every ZDO.</summary>
public static class ZDOExtraData
{
    public enum Type { Float, Vec3, Int, Long, String, ByteArray }
    /// <summary>Filled by ZDOMan.PrepareSave from the snapshot; SaveChunks writes ints and byte arrays from here.</summary>
    public static Dictionary<ZDOID, BinarySearchDictionary<int, int>> s_saveInts;
    public static Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>> s_saveByteArrays;

    public static List<ZDOID> GetAllZDOIDsWithHash(Type type, int hash)
    {
        var result = new List<ZDOID>();
        if (ZDOMan.instance != null)
            foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values) if (zdo.Has(type, hash)) result.Add(zdo.m_uid);
        return result;
    }
}

public class BinarySearchDictionary<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>>
{
    private readonly SortedList<TKey, TValue> m_items = new SortedList<TKey, TValue>();
    public TValue this[TKey key] { get => m_items[key]; set => m_items[key] = value; }
    public bool Remove(TKey key) => m_items.Remove(key);
    public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() => m_items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class ZDOMan
{
    public const float c_zoneSize = 64f;
    public static ZDOMan instance;
    private static long s_sessionID;
    public uint m_nextUid = 1;
    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    /// <summary>The snapshot PrepareSave takes and SaveChunks writes.</summary>
    public SaveData m_saveData;
    public readonly HashSet<Vector2i> m_dirtySectors = new HashSet<Vector2i>();

    public class SaveData
    {
        public uint m_nextUid;
        public List<Tuple<Vector2i, List<ZDO>>> m_objectsByChunk = new List<Tuple<Vector2i, List<ZDO>>>();
    }

    public ZDOMan(long sessionID) { instance = this; s_sessionID = sessionID; }

    public static long GetSessionID() => s_sessionID;
    public static Vector2i GetZone(Vector3 point) =>
        new Vector2i(Mathf.FloorToInt((point.x + c_zoneSize / 2f) / c_zoneSize), Mathf.FloorToInt((point.z + c_zoneSize / 2f) / c_zoneSize));

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(s_sessionID, m_nextUid++), position) { m_prefab = prefabHash };
        m_objectsByID[zdo.m_uid] = zdo;
        zdo.SetOwner(s_sessionID);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => id.IsNone() ? null : m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    public void DestroyZDO(ZDO zdo) { if (zdo != null) m_objectsByID.Remove(zdo.m_uid); }
    public void SetDirtySector(ZDO zdo) => m_dirtySectors.Add(GetZone(zdo.GetPosition()));
    /// <summary>One process: every peer already sees the ZDO, so there is nothing to send.</summary>
    public void ForceSendZDO(ZDOID id) { }

    /// <summary>Takes the save snapshot: copies of the persistent ZDOs by zone, and their ints and byte arrays in ZDOExtraData's save tables.</summary>
    public void PrepareSave()
    {
        var save = new SaveData { m_nextUid = m_nextUid };
        var ints = new Dictionary<ZDOID, BinarySearchDictionary<int, int>>();
        var bytes = new Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>>();
        var chunks = new Dictionary<Vector2i, List<ZDO>>();
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            if (!zdo.m_persistent) continue;
            ZDO copy = zdo.Copy();
            Vector2i zone = GetZone(copy.GetPosition());
            if (!chunks.TryGetValue(zone, out List<ZDO> list))
            {
                chunks[zone] = list = new List<ZDO>();
                save.m_objectsByChunk.Add(Tuple.Create(zone, list));
            }
            list.Add(copy);
            var i = new BinarySearchDictionary<int, int>(); foreach (var p in copy.m_ints) i[p.Key] = p.Value;
            var b = new BinarySearchDictionary<int, byte[]>(); foreach (var p in copy.m_byteArrays) b[p.Key] = p.Value;
            ints[copy.m_uid] = i; bytes[copy.m_uid] = b;
        }
        m_saveData = save;
        ZDOExtraData.s_saveInts = ints;
        ZDOExtraData.s_saveByteArrays = bytes;
    }

    /// <summary>Writes the snapshot: next id, then each object's id and data (ints and byte arrays from the save tables).</summary>
    public void SaveChunks(ZPackage pkg)
    {
        SaveData save = m_saveData ?? throw new InvalidOperationException("PrepareSave must run before SaveChunks");
        pkg.Write(save.m_nextUid);
        pkg.Write(save.m_objectsByChunk.Sum(chunk => chunk.Item2.Count));
        foreach (Tuple<Vector2i, List<ZDO>> chunk in save.m_objectsByChunk)
            foreach (ZDO zdo in chunk.Item2)
            {
                zdo.m_ints = new Dictionary<int, int>();
                if (ZDOExtraData.s_saveInts.TryGetValue(zdo.m_uid, out var ints)) foreach (var p in ints) zdo.m_ints[p.Key] = p.Value;
                zdo.m_byteArrays = new Dictionary<int, byte[]>();
                if (ZDOExtraData.s_saveByteArrays.TryGetValue(zdo.m_uid, out var bytes)) foreach (var p in bytes) zdo.m_byteArrays[p.Key] = p.Value;
                pkg.Write(zdo.m_uid);
                zdo.Serialize(pkg);
            }
        m_saveData = null;
        ZDOExtraData.s_saveInts = null;
        ZDOExtraData.s_saveByteArrays = null;
    }

    /// <summary>Replaces every object with a world written by SaveChunks.</summary>
    public void Load(ZPackage pkg)
    {
        m_objectsByID.Clear();
        m_nextUid = Math.Max(m_nextUid, pkg.ReadUInt());
        ReadObjects(pkg);
    }

    /// <summary>Adds the objects of a SaveChunks body (count, then id and data each).</summary>
    public void LoadChunks(ZPackage pkg) => ReadObjects(pkg);

    private void ReadObjects(ZPackage pkg)
    {
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            var zdo = new ZDO { m_uid = pkg.ReadZDOID() };
            zdo.Deserialize(pkg);
            m_objectsByID[zdo.m_uid] = zdo;
        }
    }

    /// <summary>Turns containers saved as base64 text into byte arrays.</summary>
    public void ConvertContainers()
    {
        foreach (ZDOID id in ZDOExtraData.GetAllZDOIDsWithHash(ZDOExtraData.Type.String, ZDOVars.s_items))
        {
            ZDO zdo = GetZDO(id);
            string text = zdo?.GetString(ZDOVars.s_items, "") ?? "";
            if (text.Length == 0) continue;
            zdo.Set(ZDOVars.s_items, Convert.FromBase64String(text));
            zdo.RemoveString(ZDOVars.s_items);
        }
    }
}

/// <summary>The game's event state that is saved with the world; the stand-in keeps none.</summary>
public class PersistentEventSystem
{
    public static void PrepareSave() { }
}

public static class Version
{
    /// <summary>Version of a saved item record (a byte in front of it).</summary>
    public enum Item { Current = 110 }
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public long m_uid;
    public ZDOID m_characterID;
    public string m_playerName = "";
    public bool m_server;
    /// <summary>Ready once its peer info (uid) has arrived.</summary>
    public bool IsReady() => m_uid != 0L;
}

/// <summary>A registered RPC handler: the delegate's parameters after the first (the connection or sender) are read from the package.</summary>
public class RpcMethod
{
    private readonly Delegate m_action;
    private readonly Type[] m_types;

    public RpcMethod(Delegate action) { m_action = action; m_types = action.GetType().GetGenericArguments().Skip(1).ToArray(); }

    public void Invoke(object first, ZPackage pkg)
    {
        var args = new object[m_types.Length + 1];
        args[0] = first;
        for (int i = 0; i < m_types.Length; i++) args[i + 1] = Read(m_types[i], pkg);
        try { m_action.DynamicInvoke(args); }
        catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException ?? e).Throw(); }
    }

    public static void Serialize(object[] parameters, ZPackage pkg)
    {
        foreach (object p in parameters)
        {
            switch (p)
            {
                case int v: pkg.Write(v); break;
                case uint v: pkg.Write(v); break;
                case long v: pkg.Write(v); break;
                case ulong v: pkg.Write(v); break;
                case float v: pkg.Write(v); break;
                case double v: pkg.Write(v); break;
                case bool v: pkg.Write(v); break;
                case byte v: pkg.Write(v); break;
                case short v: pkg.Write(v); break;
                case string v: pkg.Write(v); break;
                case byte[] v: pkg.Write(v); break;
                case ZPackage v: pkg.Write(v); break;
                case Vector3 v: pkg.Write(v); break;
                case Quaternion v: pkg.Write(v); break;
                case Vector2i v: pkg.Write(v); break;
                case ZDOID v: pkg.Write(v); break;
                case HitData v: { var hit = new ZPackage(); v.Serialize(ref hit); pkg.Write(hit); break; }
                default: throw new ArgumentException("Unsupported RPC parameter: " + (p == null ? "null" : p.GetType().Name));
            }
        }
    }

    public static object Read(Type type, ZPackage pkg)
    {
        if (type == typeof(int)) return pkg.ReadInt();
        if (type == typeof(uint)) return pkg.ReadUInt();
        if (type == typeof(long)) return pkg.ReadLong();
        if (type == typeof(ulong)) return pkg.ReadULong();
        if (type == typeof(float)) return pkg.ReadSingle();
        if (type == typeof(double)) return pkg.ReadDouble();
        if (type == typeof(bool)) return pkg.ReadBool();
        if (type == typeof(byte)) return pkg.ReadByte();
        if (type == typeof(short)) return pkg.ReadShort();
        if (type == typeof(string)) return pkg.ReadString();
        if (type == typeof(byte[])) return pkg.ReadByteArray();
        if (type == typeof(ZPackage)) return pkg.ReadPackage();
        if (type == typeof(Vector3)) return pkg.ReadVector3();
        if (type == typeof(Quaternion)) return pkg.ReadQuaternion();
        if (type == typeof(Vector2i)) return pkg.ReadVector2i();
        if (type == typeof(ZDOID)) return pkg.ReadZDOID();
        if (type == typeof(HitData)) { var hit = new HitData(); ZPackage body = pkg.ReadPackage(); hit.Deserialize(ref body); return hit; }
        throw new ArgumentException("Unsupported RPC parameter type: " + type.Name);
    }
}

/// <summary>One connection. Invoke sends to the other end (set by Connect); with none, nothing is sent.</summary>
public class ZRpc
{
    public Dictionary<int, RpcMethod> m_functions = new Dictionary<int, RpcMethod>();
    public ZRpc m_remote;

    public void Register<T>(string name, Action<ZRpc, T> f) => m_functions[name.GetStableHashCode()] = new RpcMethod(f);
    public void Register<T, U>(string name, Action<ZRpc, T, U> f) => m_functions[name.GetStableHashCode()] = new RpcMethod(f);

    /// <summary>
    /// Delivery is synchronous in this stub: the other end's handler runs inside this call, whereas
    /// the game's ZRpc sends the package over its socket.
    /// </summary>
    public void Invoke(string method, params object[] parameters)
    {
        if (m_remote == null) return;
        var pkg = new ZPackage();
        pkg.Write(method.GetStableHashCode());
        RpcMethod.Serialize(parameters, pkg);
        m_remote.Receive(new ZPackage(pkg.GetArray()));
    }

    private void Receive(ZPackage pkg)
    {
        if (m_functions.TryGetValue(pkg.ReadInt(), out RpcMethod method)) method.Invoke(this, pkg);
    }
}

public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    public long m_id;
    public bool m_server;
    public Dictionary<int, RpcMethod> m_functions = new Dictionary<int, RpcMethod>();
    private long m_rpcMsgID = 1;

    public ZRoutedRpc(bool server) { instance = this; m_server = server; }
    public void SetUID(long uid) => m_id = uid;
    public long GetServerPeerID() => m_server ? m_id : ZNet.instance?.GetServerPeer()?.m_uid ?? 0L;

    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = new RpcMethod(f);
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = new RpcMethod(f);
    public void Register<T, U, V, W>(string name, Action<long, T, U, V, W> f) => m_functions[name.GetStableHashCode()] = new RpcMethod(f);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) =>
        InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        var args = new ZPackage();
        RpcMethod.Serialize(parameters, args);
        var pkg = new ZPackage();
        pkg.Write(m_rpcMsgID++); pkg.Write(m_id); pkg.Write(targetPeerID); pkg.Write(targetZDO);
        pkg.Write(methodName.GetStableHashCode()); pkg.Write(args);
        if (targetPeerID != m_id) Send(targetPeerID, pkg.GetArray(), null);
        if (targetPeerID == m_id || targetPeerID == Everybody) Handle(m_id, targetZDO, methodName.GetStableHashCode(), new ZPackage(args.GetArray()));
    }

    /// <summary>A routed message arriving through a connection: the server passes it on to its target, and it is handled here when meant for this peer.</summary>
    public void RPC_RoutedRPC(ZRpc rpc, ZPackage pkg)
    {
        byte[] data = pkg.GetArray();
        pkg.ReadLong();
        long sender = pkg.ReadLong(), target = pkg.ReadLong();
        ZDOID targetZDO = pkg.ReadZDOID();
        int method = pkg.ReadInt();
        ZPackage args = pkg.ReadPackage();
        if (m_server && target != m_id) Send(target, data, rpc);
        if (target == m_id || target == Everybody) Handle(sender, targetZDO, method, args);
    }

    private void Send(long target, byte[] data, ZRpc from)
    {
        if (ZNet.instance == null) return;
        foreach (ZNetPeer peer in ZNet.instance.m_peers.ToArray())
            if (peer.m_rpc != null && peer.m_rpc != from && (!m_server || target == Everybody || target == peer.m_uid))
                peer.m_rpc.Invoke("RoutedRPC", new ZPackage(data));
    }

    private void Handle(long sender, ZDOID targetZDO, int method, ZPackage args)
    {
        if (targetZDO.IsNone())
        {
            if (m_functions.TryGetValue(method, out RpcMethod handler)) handler.Invoke(sender, args);
            return;
        }
        ZDO zdo = ZDOMan.instance?.GetZDO(targetZDO);
        ZNetView view = zdo != null && ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
        if (view != null) view.HandleRoutedRPC(sender, method, args);
    }
}

/// <summary>The session on this machine: a server (not dedicated) with its object manager, routed RPCs and network clock.</summary>
public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private static readonly DateTime s_epoch = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    public bool m_isServer = true;
    public List<ZNetPeer> m_peers = new List<ZNetPeer>();
    /// <summary>Network time in seconds, advanced every frame.</summary>
    public double m_netTime;
    private ZDOMan m_zdoMan;
    private ZRoutedRpc m_routedRpc;
    public bool HaveStopped { get; private set; }

    public struct PlayerInfo { public string m_name; public ZDOID m_characterID; public Vector3 m_position; }

    public void Awake()
    {
        instance = this;
        long uid = new System.Random().NextInt64(1L, long.MaxValue);
        m_zdoMan = new ZDOMan(uid);
        m_routedRpc = new ZRoutedRpc(m_isServer);
        m_routedRpc.SetUID(uid);
    }

    public void Update() => m_netTime += Time.deltaTime;
    /// <summary>One process: no connection data to send each step.</summary>
    public void FixedUpdate() { }

    public void OnDestroy()
    {
        if (instance != this) return;
        instance = null;
        if (ZRoutedRpc.instance == m_routedRpc) ZRoutedRpc.instance = null;
        if (ZDOMan.instance == m_zdoMan) ZDOMan.instance = null;
    }

    public void Shutdown() { HaveStopped = true; m_peers.Clear(); }

    public static long GetUID() => ZDOMan.GetSessionID();
    public bool IsServer() => m_isServer;
    /// <summary>
    /// Always false in this stub, whereas the game's ZNet reports whether it runs as a dedicated
    /// server.
    /// </summary>
    public bool IsDedicated() => false;
    public double GetTimeSeconds() => m_netTime;
    public DateTime GetTime() => s_epoch.AddTicks((long)(m_netTime * TimeSpan.TicksPerSecond));

    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) => m_peers.Find(peer => peer.m_uid == uid);
    public ZNetPeer GetPeer(ZRpc rpc) => m_peers.Find(peer => peer.m_rpc == rpc);
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.Find(peer => peer.m_server);

    public List<PlayerInfo> GetPlayerList()
    {
        var list = new List<PlayerInfo>();
        foreach (Player player in Player.GetAllPlayers())
            list.Add(new PlayerInfo { m_name = player.GetPlayerName(), m_characterID = player.GetZDOID(), m_position = player.transform.position });
        return list;
    }

    /// <summary>A new connection: it joins the peers and gets the routed-RPC and peer-info handlers.</summary>
    public void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("RoutedRPC", m_routedRpc.RPC_RoutedRPC);
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
    }

    /// <summary>Peer info: long uid, string player name, ZDOID character.</summary>
    public void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer == null) return;
        peer.m_uid = pkg.ReadLong();
        peer.m_playerName = pkg.ReadString();
        peer.m_characterID = pkg.ReadZDOID();
    }

    /// <summary>Saves the world: PrepareSave, the event system's PrepareSave, then SaveChunks into one byte array.</summary>
    public byte[] SaveWorld()
    {
        var pkg = new ZPackage();
        m_zdoMan.PrepareSave();
        PersistentEventSystem.PrepareSave();
        m_zdoMan.SaveChunks(pkg);
        return pkg.GetArray();
    }

    /// <summary>Loads a world written by SaveWorld, converts legacy containers and creates the objects.</summary>
    public void LoadWorld(byte[] data)
    {
        m_zdoMan.Load(new ZPackage(data));
        m_zdoMan.ConvertContainers();
        if (ZNetScene.instance != null) ZNetScene.instance.CreateObjects();
    }
}

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    /// <summary>The ZDO the next view to wake takes instead of making a new one (set by ZNetScene.CreateObject).</summary>
    public static ZDO s_initZDO;
    public bool m_persistent = true;
    private ZDO m_zdo;
    private readonly Dictionary<int, RpcMethod> m_functions = new Dictionary<int, RpcMethod>();

    public void Awake()
    {
        if (s_initZDO != null) { m_zdo = s_initZDO; s_initZDO = null; }
        else if (ZDOMan.instance != null && ZNetScene.instance != null)
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, GetPrefabName().GetStableHashCode());
            m_zdo.SetRotation(transform.rotation);
            m_zdo.m_persistent = m_persistent;
        }
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    public void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(m_zdo);
    }

    /// <summary>The name of the prefab the object spawns from.</summary>
    public string GetPrefabName() => Utils.GetPrefabName(gameObject);
    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public bool HasOwner() => IsValid() && m_zdo.HasOwner();
    /// <summary>Removes the object and its ZDO.</summary>
    public void Destroy() => ZNetScene.instance.Destroy(gameObject);

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = new RpcMethod(f);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = new RpcMethod(f);
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = new RpcMethod(f);

    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (IsValid()) ZRoutedRpc.instance.InvokeRoutedRPC(targetID, m_zdo.m_uid, method, parameters);
    }

    /// <summary>Sends the RPC to the owner of this object.</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (IsValid()) ZRoutedRpc.instance.InvokeRoutedRPC(m_zdo.GetOwner(), m_zdo.m_uid, method, parameters);
    }

    public void HandleRoutedRPC(long sender, int method, ZPackage args)
    {
        if (m_functions.TryGetValue(method, out RpcMethod handler)) handler.Invoke(sender, args);
    }
}

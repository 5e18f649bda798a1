// Stand-in for the game's network layer (not the game's code): ZNet as host or client, peers joined by
// linked ZRpc pairs that call each other's handlers in place, ZDOs with owners and values, ZNetView,
// ZNetScene's prefabs, the world and the local user.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>FNV-1a: the same number for the same text on every machine and every run.</summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in text) hash = (hash ^ c) * 16777619;
            return (int)hash;
        }
    }
}

public class World
{
    public long m_uid;
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool IsNone() => UserID == 0L && ID == 0u;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object other) => other is ZDOID id && Equals(id);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public static class ZDOVars
{
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_maxHealth = "max_health".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
}

public class ZDO
{
    public ZDOID m_uid;
    private long m_owner;
    private Vector3 m_position;
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();

    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 position) => m_position = position;
    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out float value) ? value : defaultValue;
    public long GetLong(int hash, long defaultValue = 0L) => m_longs.TryGetValue(hash, out long value) ? value : defaultValue;
    public void Set(int hash, float value) => m_floats[hash] = value;
    public void Set(int hash, long value) => m_longs[hash] = value;
}

public class ZDOMan
{
    public static ZDOMan instance { get; private set; }
    private readonly long m_sessionID;
    private readonly Dictionary<ZDOID, ZDO> m_objects = new Dictionary<ZDOID, ZDO>();

    public ZDOMan(long sessionID)
    {
        m_sessionID = sessionID;
        instance = this;
    }

    public static long GetSessionID() => instance?.m_sessionID ?? 0L;
    public ZDO GetZDO(ZDOID id) => m_objects.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public ZDO CreateNewZDO(ZDOID id, Vector3 position)
    {
        ZDO zdo = new ZDO { m_uid = id };
        zdo.SetPosition(position);
        m_objects[id] = zdo;
        return zdo;
    }

    public void DestroyZDO(ZDO zdo) => m_objects.Remove(zdo.m_uid);
}

/// <summary>
/// One end of a connection. Invoke runs the handler that the other end registered under that name,
/// passing the other end as the rpc argument. Values are handed over as they are, not serialised.
/// </summary>
public class ZRpc
{
    private ZRpc m_other;
    private readonly Dictionary<string, Action<ZRpc, object[]>> m_handlers = new Dictionary<string, Action<ZRpc, object[]>>();
    /// <summary>Sees every call that arrives at this end, handled or not.</summary>
    public Action<string, object[]> m_onReceive;

    public static ZRpc Connect(out ZRpc other)
    {
        ZRpc self = new ZRpc();
        other = new ZRpc { m_other = self };
        self.m_other = other;
        return self;
    }

    public void Register(string name, Action<ZRpc> f) => m_handlers[name] = (rpc, a) => f(rpc);
    public void Register<T>(string name, Action<ZRpc, T> f) => m_handlers[name] = (rpc, a) => f(rpc, (T)a[0]);
    public void Register<T, U>(string name, Action<ZRpc, T, U> f) => m_handlers[name] = (rpc, a) => f(rpc, (T)a[0], (U)a[1]);
    public void Register<T, U, V>(string name, Action<ZRpc, T, U, V> f) => m_handlers[name] = (rpc, a) => f(rpc, (T)a[0], (U)a[1], (V)a[2]);
    public void Register<T, U, V, B>(string name, Action<ZRpc, T, U, V, B> f) => m_handlers[name] = (rpc, a) => f(rpc, (T)a[0], (U)a[1], (V)a[2], (B)a[3]);

    public void Invoke(string method, params object[] parameters) => m_other?.Receive(method, parameters);

    private void Receive(string method, object[] parameters)
    {
        m_onReceive?.Invoke(method, parameters);
        if (m_handlers.TryGetValue(method, out Action<ZRpc, object[]> handler)) handler(this, parameters);
    }
}

public class ZSocket
{
    private readonly string m_hostName;
    public ZSocket(string hostName) => m_hostName = hostName;
    public string GetHostName() => m_hostName;
}

public class ZNetPeer
{
    public readonly ZRpc m_rpc;
    public readonly ZSocket m_socket;
    public long m_uid;
    public ZDOID m_characterID;

    public ZNetPeer(ZSocket socket, ZRpc rpc)
    {
        m_socket = socket;
        m_rpc = rpc;
    }

    /// <summary>Ready once the handshake gave the peer its uid.</summary>
    public bool IsReady() => m_uid != 0L;
}

public class ZNet : MonoBehaviour
{
    public struct PlayerInfo
    {
        public string m_name;
        public ZDOID m_characterID;
        public CrossNetworkUserInfo m_userInfo;
        public bool m_publicPosition;
        public Vector3 m_position;
    }

    public static ZNet instance;
    public bool m_isServer = true;
    public World m_world;
    public readonly List<string> m_adminList = new List<string>();
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly List<PlayerInfo> m_players = new List<PlayerInfo>();

    public ZDOID LocalPlayerCharacterID { get; set; }

    private void Awake() => instance = this;

    public static long GetUID() => ZDOMan.GetSessionID();
    public bool IsServer() => m_isServer;
    public World GetWorld() => m_world;
    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) => m_peers.Find(peer => peer.m_uid == uid);
    /// <summary>On a client, the one peer is the server.</summary>
    public ZRpc GetServerRPC() => m_isServer || m_peers.Count == 0 ? null : m_peers[0].m_rpc;
    public List<PlayerInfo> GetPlayerList() => m_players;

    public void GetOtherPublicPlayers(List<PlayerInfo> players)
    {
        foreach (PlayerInfo player in m_players)
            if (player.m_publicPosition && player.m_characterID != LocalPlayerCharacterID) players.Add(player);
    }

    /// <summary>The host calls it when a peer has joined.</summary>
    public void OnNewConnection(ZNetPeer peer) => m_peers.Add(peer);

    /// <summary>The host calls it when a peer leaves: the peer and its player entry go.</summary>
    public void Disconnect(ZNetPeer peer)
    {
        m_peers.Remove(peer);
        m_players.RemoveAll(player => player.m_characterID.UserID == peer.m_uid);
    }
}

public class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;
    public ZDO m_zdo;
    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public readonly List<GameObject> m_prefabs = new List<GameObject>();
    private void Awake() => instance = this;
    public GameObject GetPrefab(string name) => m_prefabs.Find(prefab => prefab.name == name);
}

public struct CrossNetworkUserInfo
{
    public Splatform.PlatformUserID m_id;
}

public class UserInfo
{
    private static readonly UserInfo Local = new UserInfo();
    public Splatform.PlatformUserID UserId;
    public static UserInfo GetLocalUser() => Local;
}

namespace Splatform
{
    /// <summary>A platform's user id, written "Platform_id", such as "Steam_76561190000000001".</summary>
    public struct PlatformUserID
    {
        private readonly string m_text;
        public PlatformUserID(string text) => m_text = text;
        public bool IsValid => !string.IsNullOrEmpty(m_text) && m_text.IndexOf('_') > 0;
        public override string ToString() => m_text ?? "";
    }
}

namespace SoftReferenceableAssets
{
    /// <summary>Names an asset in the game's bundles; the stand-in world has no bundles.</summary>
    public struct AssetID
    {
        private readonly uint m_a, m_b, m_c, m_d;
        public AssetID(uint a, uint b, uint c, uint d) { m_a = a; m_b = b; m_c = c; m_d = d; }
        public bool IsValid => (m_a | m_b | m_c | m_d) != 0u;
    }

    public struct SoftReference<T> where T : UnityEngine.Object
    {
        private readonly AssetID m_assetID;
        public SoftReference(AssetID assetID) => m_assetID = assetID;
        public bool IsValid => m_assetID.IsValid;
        /// <summary>Null: no bundle here holds the asset.</summary>
        public T Asset => null;
        public void Load() { }
        public void Release() { }
    }
}

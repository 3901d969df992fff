// Stand-in for the game's ZDO manager: the ZDOs of this session, the peers they are sent to, the
// server's send pacing and sync lists, receiving, and the ownership pass around a reference position.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZDOMan
{
    public class ZDOPeer
    {
        public ZNetPeer m_peer;
        public readonly Dictionary<ZDOID, ulong> m_sent = new Dictionary<ZDOID, ulong>();
        public readonly List<ZDOID> m_invalidSector = new List<ZDOID>();
    }

    internal static ZDOMan s_instance;
    private readonly long m_sessionID;
    // Unique across the process, as every real session has its own random id.
    private static uint s_nextUid = 1;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private readonly HashSet<ZDOID> m_forceSend = new HashSet<ZDOID>();
    public List<ZDOPeer> m_peers = new List<ZDOPeer>();
    public float m_sendTimer;
    public int m_nextSendPeer;
    public List<ZDO> m_tempToSync = new List<ZDO>();
    public List<ZDO> m_tempSectorObjects = new List<ZDO>();
    public List<ZDO> m_tempToSyncDistant = new List<ZDO>();
    private readonly List<ZDO> m_tempNearObjects = new List<ZDO>();
    public int m_zdosSent;
    public int m_zdosRecv;

    public ZDOMan(long sessionID)
    {
        m_sessionID = sessionID;
    }

    public static ZDOMan instance => s_instance;

    public static long GetSessionID() => s_instance?.m_sessionID ?? 0L;

    public IEnumerable<ZDO> Objects => m_objectsByID.Values;

    public ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        var zdo = new ZDO(new ZDOID(m_sessionID, s_nextUid++), position, prefab, m_sessionID);
        m_objectsByID.Add(zdo.m_uid, zdo);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public void ForceSendZDO(ZDOID id) => m_forceSend.Add(id);

    public void AddPeer(ZNetPeer netPeer)
    {
        m_peers.Add(new ZDOPeer { m_peer = netPeer });
        netPeer.m_rpc.Register<ZPackage>("ZDOData", RPC_ZDOData);
    }

    public void RemovePeer(ZNetPeer netPeer) => m_peers.RemoveAll(peer => peer.m_peer == netPeer);

    public void Update(float dt)
    {
        if (ZNet.instance != null && ZNet.instance.IsServer())
            SendZDOToPeers2(dt);
    }

    // The game's own pacing: one peer per interval.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendZDOToPeers2(float dt)
    {
        if (m_peers.Count == 0)
            return;
        m_sendTimer += dt;
        if (m_sendTimer < 0.05f)
            return;
        m_sendTimer = 0f;
        if (m_nextSendPeer >= m_peers.Count)
            m_nextSendPeer = 0;
        SendZDOs(m_peers[m_nextSendPeer], false);
        m_nextSendPeer++;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool SendZDOs(ZDOPeer peer, bool flush)
    {
        int queue = peer.m_peer.m_socket.GetSendQueueSize();
        if (!flush && queue > 10240)
            return false;
        int room = 10240 - queue;
        if (room < 2048)
            return false;
        CreateSyncList(peer, m_tempToSync);
        if (m_tempToSync.Count == 0 && peer.m_invalidSector.Count == 0)
            return false;
        ZPackage pkg = new ZPackage();
        ZPackage zdoPkg = new ZPackage();
        pkg.Write(peer.m_invalidSector.Count);
        foreach (ZDOID invalid in peer.m_invalidSector)
            pkg.Write(invalid);
        peer.m_invalidSector.Clear();
        for (int i = 0; i < m_tempToSync.Count && pkg.Size() <= room; i++)
        {
            ZDO zdo = m_tempToSync[i];
            pkg.Write(zdo.m_uid);
            zdoPkg.Clear();
            zdo.Serialize(zdoPkg);
            pkg.Write(zdoPkg);
            m_zdosSent++;
            peer.m_sent[zdo.m_uid] = Revision(zdo);
            m_forceSend.Remove(zdo.m_uid);
        }
        pkg.Write(ZDOID.None);
        peer.m_peer.m_rpc.Invoke("ZDOData", pkg);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CreateSyncList(ZDOPeer peer, List<ZDO> toSync)
    {
        toSync.Clear();
        Vector3 refPos = peer.m_peer.GetRefPos();
        m_tempSectorObjects.Clear();
        m_tempToSyncDistant.Clear();
        FindSectorObjects(ZoneSystem.GetZone(refPos), ZoneSystem.s_simulationDistance, m_tempSectorObjects, m_tempToSyncDistant);
        foreach (ZDO zdo in m_tempSectorObjects)
            if (NeedsSend(peer, zdo))
                toSync.Add(zdo);
        ServerSortSendZDOS(toSync, refPos, peer);
        foreach (ZDO zdo in m_tempToSyncDistant)
            if (NeedsSend(peer, zdo))
                toSync.Add(zdo);
        AddForceSendZdos(peer, toSync);
    }

    private static ulong Revision(ZDO zdo) => ((ulong)zdo.OwnerRevision << 32) | zdo.DataRevision;

    // The owner gets no echo of its own data, only the news that it became the owner.
    private static bool NeedsSend(ZDOPeer peer, ZDO zdo)
    {
        bool had = peer.m_sent.TryGetValue(zdo.m_uid, out ulong sent);
        if (zdo.GetOwner() == peer.m_peer.m_uid)
            return had && sent >> 32 != zdo.OwnerRevision;
        return !had || sent != Revision(zdo);
    }

    // Near objects lie within the near distance in zones, distant ones within the far distance.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FindSectorObjects(Vector2s sector, SimulationDistance distance, List<ZDO> sectorObjects, List<ZDO> distantObjects)
    {
        // Scans every ZDO, and any ZDO in the far ring counts as distant. The game looks only at
        // the sectors in range and lists as distant only ZDOs marked distant.
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            Vector2s zone = ZoneSystem.GetZone(zdo.GetPosition());
            int reach = System.Math.Max(System.Math.Abs(zone.x - sector.x), System.Math.Abs(zone.y - sector.y));
            if (reach <= distance.m_near)
                sectorObjects.Add(zdo);
            else if (reach <= distance.m_far)
                distantObjects?.Add(zdo);
        }
    }

    // Nearest first.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ServerSortSendZDOS(List<ZDO> objects, Vector3 refPos, ZDOPeer peer)
    {
        // Orders by distance alone; the game's sort also weighs each ZDO's type and priority.
        objects.Sort((a, b) => (a.GetPosition() - refPos).sqrMagnitude.CompareTo((b.GetPosition() - refPos).sqrMagnitude));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AddForceSendZdos(ZDOPeer peer, List<ZDO> syncList)
    {
        foreach (ZDOID id in m_forceSend)
        {
            ZDO zdo = GetZDO(id);
            if (zdo != null && !syncList.Contains(zdo))
                syncList.Add(zdo);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_ZDOData(ZRpc rpc, ZPackage pkg)
    {
        int invalid = pkg.ReadInt();
        for (int i = 0; i < invalid; i++)
            m_objectsByID.Remove(pkg.ReadZDOID());
        ZDOID id = pkg.ReadZDOID();
        while (!id.IsNone())
        {
            ZPackage zdoPkg = pkg.ReadPackage();
            if (!m_objectsByID.TryGetValue(id, out ZDO zdo))
                m_objectsByID.Add(id, zdo = new ZDO(id, Vector3.zero, 0, 0L));
            // Applies every update received with no revision check, so older data overwrites
            // newer; the game's manager skips data older than what it holds.
            zdo.Deserialize(zdoPkg);
            m_zdosRecv++;
            id = pkg.ReadZDOID();
        }
    }

    // Releases what uid owns outside its active area and takes unowned ZDOs inside it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReleaseNearbyZDOS(Vector3 refPosition, long uid)
    {
        Vector2s zone = ZoneSystem.GetZone(refPosition);
        m_tempNearObjects.Clear();
        FindSectorObjects(zone, ZoneSystem.s_simulationDistance, m_tempNearObjects, m_tempNearObjects);
        List<ZDO> near = m_tempNearObjects;
        int count = near.Count;
        for (int i = 0; i < count; i++)
        {
            ZDO zdo = near[i];
            Vector2s sector = ZoneSystem.GetZone(zdo.GetPosition());
            if (zdo.GetOwner() == uid)
            {
                if (!ZNetScene.InActiveArea(sector, zone))
                    zdo.SetOwner(0L);
            }
            else if (!zdo.HasOwner() && ZNetScene.InActiveArea(sector, zone))
            {
                // Only an unowned ZDO is taken here; the game's pass also takes one whose current
                // owner has no active area covering it.
                zdo.SetOwner(uid);
            }
        }
    }
}

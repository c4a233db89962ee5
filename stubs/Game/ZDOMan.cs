// Stand-in for the game: ZDO store by id and by sector, and the server's send loop to peers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZDOMan
{
    public class PeerZDOInfo
    {
        public uint m_dataRevision;
        public float m_syncTime;
    }

    public class ZDOPeer
    {
        public ZNetPeer m_peer;
        public Dictionary<ZDOID, PeerZDOInfo> m_zdos = new Dictionary<ZDOID, PeerZDOInfo>();
        public float m_sendTimer;
    }

    public static ZDOMan instance;
    static long s_compareReceiver;

    public readonly long m_sessionID;
    public int m_sendBatchSize = 64;
    public float m_sendInterval = 0.05f;
    public int m_sentTotal;
    uint m_nextUid = 1;
    readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    readonly Dictionary<Vector2s, List<ZDO>> m_objectsBySector = new Dictionary<Vector2s, List<ZDO>>();
    readonly List<ZDOPeer> m_peers = new List<ZDOPeer>();
    readonly List<ZDO> m_tempToSync = new List<ZDO>();

    public ZDOMan(long sessionID) { m_sessionID = sessionID; instance = this; }

    public int NrOfObjects() => m_objectsByID.Count;
    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out ZDO z) ? z : null;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(m_sessionID, m_nextUid++), position);
        zdo.SetOwner(m_sessionID);
        zdo.SetPrefab(prefabHash);
        m_objectsByID[zdo.m_uid] = zdo;
        AddToSector(zdo, zdo.GetSector());
        return zdo;
    }

    public void DestroyZDO(ZDO zdo)
    {
        if (!m_objectsByID.Remove(zdo.m_uid)) return;
        RemoveFromSector(zdo, zdo.GetSector());
        zdo.Invalidate();
        foreach (ZDOPeer p in m_peers) p.m_zdos.Remove(zdo.m_uid);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddToSector(ZDO zdo, Vector2s sector)
    {
        if (!m_objectsBySector.TryGetValue(sector, out List<ZDO> list)) m_objectsBySector[sector] = list = new List<ZDO>();
        list.Add(zdo);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveFromSector(ZDO zdo, Vector2s sector)
    {
        if (m_objectsBySector.TryGetValue(sector, out List<ZDO> list)) list.Remove(zdo);
    }

    public void FindSectorObjects(Vector2s sector, int area, int distantArea, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects)
    {
        for (int dy = -distantArea; dy <= distantArea; dy++)
            for (int dx = -distantArea; dx <= distantArea; dx++)
            {
                if (!m_objectsBySector.TryGetValue(new Vector2s(sector.x + dx, sector.y + dy), out List<ZDO> list)) continue;
                bool near = Math.Abs(dx) <= area && Math.Abs(dy) <= area;
                foreach (ZDO zdo in list)
                    if (near) sectorObjects.Add(zdo);
                    else if (zdo.Distant && distantSectorObjects != null) distantSectorObjects.Add(zdo);
            }
    }

    public void AddPeer(ZNetPeer peer) => m_peers.Add(new ZDOPeer { m_peer = peer });
    public void RemovePeer(ZNetPeer peer) => m_peers.RemoveAll(p => p.m_peer == peer);

    public void Update(float dt)
    {
        foreach (ZDOPeer peer in m_peers)
        {
            peer.m_sendTimer += dt;
            if (peer.m_sendTimer < m_sendInterval) continue;
            peer.m_sendTimer = 0f;
            SendZDOs(peer);
        }
    }

    // Sends the changed ZDOs around the peer, most urgent first, at most one batch per call.
    void SendZDOs(ZDOPeer peer)
    {
        CreateSyncList(peer, m_tempToSync);
        if (m_tempToSync.Count == 0) return;
        ServerSortSendZDOS(m_tempToSync, peer.m_peer.m_refPos, peer);
        // Nothing is serialized or sent to the peer in this stub: each object in the first batch
        // is only recorded in the peer's table as sent at its current revision, while the game
        // writes the objects into a package for the peer.
        float now = Time.time;
        for (int i = 0; i < m_tempToSync.Count && i < m_sendBatchSize; i++)
        {
            ZDO zdo = m_tempToSync[i];
            peer.m_zdos[zdo.m_uid] = new PeerZDOInfo { m_dataRevision = zdo.DataRevision, m_syncTime = now };
            m_sentTotal++;
        }
    }

    void CreateSyncList(ZDOPeer peer, List<ZDO> toSync)
    {
        toSync.Clear();
        var near = new List<ZDO>();
        var distant = new List<ZDO>();
        int area = ZoneSystem.instance != null ? ZoneSystem.instance.m_activeArea : 2;
        FindSectorObjects(ZoneSystem.GetZone(peer.m_peer.m_refPos), area, area + 2, near, distant);
        near.AddRange(distant);
        foreach (ZDO zdo in near)
            if (!peer.m_zdos.TryGetValue(zdo.m_uid, out PeerZDOInfo info) || info.m_dataRevision != zdo.DataRevision)
                toSync.Add(zdo);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerSortSendZDOS(List<ZDO> objects, Vector3 refPos, ZDOPeer peer)
    {
        float now = Time.time;
        foreach (ZDO zdo in objects)
        {
            float age = peer.m_zdos.TryGetValue(zdo.m_uid, out PeerZDOInfo info) ? Mathf.Min(now - info.m_syncTime, 100f) : 100f;
            zdo.m_tempSortValue = Vector3.Distance(zdo.GetPosition(), refPos) - age * 1.5f;
            if (zdo.Type == ZDO.ObjectType.Prioritized) zdo.m_tempSortValue -= 150f;
        }
        s_compareReceiver = peer.m_peer.m_uid;
        objects.Sort(ServerSendCompare);
    }

    // Objects the receiver owns go last (it has them already); the rest by ascending sort value.
    static int ServerSendCompare(ZDO x, ZDO y)
    {
        bool xr = x.GetOwner() == s_compareReceiver, yr = y.GetOwner() == s_compareReceiver;
        if (xr != yr) return xr ? 1 : -1;
        return x.m_tempSortValue.CompareTo(y.m_tempSortValue);
    }

    public byte[] SaveToBytes()
    {
        using (var ms = new MemoryStream())
        using (var w = new BinaryWriter(ms))
        {
            w.Write(m_nextUid);
            w.Write(m_objectsByID.Count);
            foreach (ZDO zdo in m_objectsByID.Values) zdo.Save(w);
            w.Flush();
            return ms.ToArray();
        }
    }
}

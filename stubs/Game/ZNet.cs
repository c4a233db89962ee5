// Stand-in for the game: the network session (server-side, with simulated peers), autosave and shutdown.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNetPeer
{
    public long m_uid;
    public string m_playerName;
    public Vector3 m_refPos;
    public ZNetPeer(long uid, string playerName, Vector3 refPos) { m_uid = uid; m_playerName = playerName; m_refPos = refPos; }
    public Vector3 GetRefPos() => m_refPos;
}

public struct SimulationDistance : IEquatable<SimulationDistance>
{
    public int m_activeArea, m_distantArea;
    public SimulationDistance(int activeArea, int distantArea) { m_activeArea = activeArea; m_distantArea = distantArea; }
    public bool Equals(SimulationDistance o) => m_activeArea == o.m_activeArea && m_distantArea == o.m_distantArea;
    public override bool Equals(object o) => o is SimulationDistance d && Equals(d);
    public override int GetHashCode() => m_activeArea * 397 ^ m_distantArea;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public static string m_worldName = "StandInWorld";
    public static string m_saveFolder;
    public bool m_isServer = true;
    public bool m_dedicated;
    public float m_autoSaveInterval = 30f;
    public Vector3 m_referencePosition;
    public int m_saveCount;
    float m_saveTimer;
    ZDOMan m_zdoMan;
    readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    void Awake()
    {
        instance = this;
        m_zdoMan = new ZDOMan(1 + (long)Math.Abs(m_worldName.GetStableHashCode()));
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
        if (ZDOMan.instance == m_zdoMan) ZDOMan.instance = null;
    }

    void Update()
    {
        m_zdoMan.Update(Time.deltaTime);
        m_saveTimer += Time.deltaTime;
        if (m_isServer && m_saveTimer >= m_autoSaveInterval)
        {
            m_saveTimer = 0f;
            SaveWorld(false);
            GC.Collect(); // frees the save's buffers
        }
    }

    public long GetUID() => m_zdoMan.m_sessionID;
    public List<ZNetPeer> GetPeers() => m_peers;

    public ZNetPeer AddPeer(string playerName, Vector3 refPos)
    {
        // Peers here are simulated locally, with ids counted up from the session id, not
        // connections coming in over the network as in the game.
        var peer = new ZNetPeer(GetUID() + 1 + m_peers.Count, playerName, refPos);
        m_peers.Add(peer);
        m_zdoMan.AddPeer(peer);
        return peer;
    }

    public Vector3 GetReferencePosition()
    {
        if (Player.m_localPlayer != null) return Player.m_localPlayer.transform.position;
        return m_referencePosition;
    }

    public SimulationDistance GetSyncedSimulationDistance()
    {
        int area = ZoneSystem.instance != null ? ZoneSystem.instance.m_activeArea : 2;
        int distant = ZoneSystem.instance != null ? ZoneSystem.instance.m_activeDistantArea : 2;
        return new SimulationDistance(area, area + distant);
    }

    public static string GetWorldFilePath() =>
        Path.Combine(Path.Combine(m_saveFolder ?? Directory.GetCurrentDirectory(), "worlds_local"), m_worldName + ".db");

    // The snapshot is taken here, on the calling thread; sync=true means the caller needs the file
    // written before it goes on (shutdown).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveWorld(bool sync)
    {
        // The sync flag only changes the log text here, and the file is always written before the
        // method returns, while the game writes it on a background thread unless sync is true.
        byte[] data = m_zdoMan.SaveToBytes();
        WriteWorldFile(GetWorldFilePath(), data);
        m_saveCount++;
        Debug.Log("World saved (" + m_zdoMan.NrOfObjects() + " objects" + (sync ? ", sync" : "") + ")");
    }

    public static void WriteWorldFile(string path, byte[] data)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        string tmp = path + ".new";
        File.WriteAllBytes(tmp, data);
        if (File.Exists(path)) File.Delete(path);
        File.Move(tmp, path);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown()
    {
        if (m_isServer) SaveWorld(true);
        foreach (ZNetPeer peer in m_peers) m_zdoMan.RemovePeer(peer);
        m_peers.Clear();
    }
}

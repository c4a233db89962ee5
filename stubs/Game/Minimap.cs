// Stand-in for the game: map pins, with the dynamic ones (other players) moved every frame.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, Player, Death, Bed }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
    }

    public static Minimap instance;
    public readonly List<PinData> m_pins = new List<PinData>();
    readonly List<PinData> m_playerPins = new List<PinData>();

    void Awake() => instance = this;

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    void Update() => UpdateDynamicPins(Time.deltaTime);

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save)
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) => m_pins.Remove(pin);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateDynamicPins(float dt) => UpdatePlayerPins(dt);

    void UpdatePlayerPins(float dt)
    {
        List<ZNetPeer> peers = ZNet.instance != null ? ZNet.instance.GetPeers() : new List<ZNetPeer>();
        while (m_playerPins.Count > peers.Count) { RemovePin(m_playerPins[m_playerPins.Count - 1]); m_playerPins.RemoveAt(m_playerPins.Count - 1); }
        while (m_playerPins.Count < peers.Count) m_playerPins.Add(AddPin(Vector3.zero, PinType.Player, "", false));
        for (int i = 0; i < peers.Count; i++)
        {
            m_playerPins[i].m_name = peers[i].m_playerName;
            m_playerPins[i].m_pos = Vector3.MoveTowards(m_playerPins[i].m_pos, peers[i].GetRefPos(), 200f * dt);
        }
    }
}

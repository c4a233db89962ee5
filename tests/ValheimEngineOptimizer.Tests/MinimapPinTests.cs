/*
 * Moves a peer's reference position 0.5 units further each frame for 60 frames and counts how
 * often the peer's map pin changes position. The test expects 3 to 5 changes, not one per frame.
 * Then it lets 16 more frames pass and expects the pin at the final position. The reference
 * position is restored in finally.
 */
using UnityEngine;
using ValheimEngineOptimizer.Modules;
using Xunit;

namespace ValheimEngineOptimizer.Tests
{
    // The map's dynamic pin of a moving peer is updated four times a second instead of every
    // frame, and still follows the peer.
    [Collection("Game")]
    public class MinimapPinTests
    {
        private readonly GameFixture _game;
        public MinimapPinTests(GameFixture game) { _game = game; }

        [Fact]
        public void DynamicPinsUpdateLessOftenAndStillFollow()
        {
            _game.EnterWorld();
            ZNetPeer peer = ZNet.instance.GetPeers()[0];
            Vector3 home = peer.m_refPos;
            try
            {
                Minimap.PinData pin = Minimap.instance.m_pins.Find(p => p.m_name == peer.m_playerName);
                int updates = 0;
                Vector3 last = pin.m_pos;
                StandInGame.RunFrames(60, i =>
                {
                    peer.m_refPos = home + new Vector3(0.5f * i, 0f, 0f);
                    // Counts changes of the pin's position, not frames, so a frame in which the
                    // pin stays put adds nothing.
                    if (pin.m_pos != last) { updates++; last = pin.m_pos; }
                });
                Assert.InRange(updates, 3, 5);
                // Sixteen idle frames give the pin at least one more update, so it catches up with
                // the last position set.
                GameFixture.Frames(16);
                Assert.Equal(peer.m_refPos, pin.m_pos);
            }
            finally { peer.m_refPos = home; }
        }
    }
}

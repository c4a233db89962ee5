using System.Linq;
using UnityEngine;
using Xunit;

namespace ValheimEngineOptimizer.Tests
{
    // With the torch optimizer on, a placed torch's sparks, embers and puffs emit nothing and
    // its flames live for the configured lifetime.
    [Collection("Game")]
    public class TorchParticlesTests
    {
        private readonly GameFixture _game;
        public TorchParticlesTests(GameFixture game) { _game = game; }

        [Fact]
        public void TorchSecondaryParticlesAreOffAndFlamesAreShort()
        {
            _game.EnterWorld();
            StandInWorld world = WorldPause.AtBase();
            try
            {
                GameFixture.Frames(30);
                Piece torch = Piece.GetAllPieces().First(p => p.name.StartsWith("piece_groundtorch"));
                foreach (ParticleSystem ps in torch.GetComponentsInChildren<ParticleSystem>(true))
                {
                    if (ps.name == "flames") Assert.Equal(Plugin.TorchParticleLifetime.Value, ps.main.startLifetime.constantMax);
                    else Assert.Equal(0, ps.particleCount);
                }
            }
            finally { world.enabled = true; }
        }
    }
}

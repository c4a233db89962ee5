using UnityEngine;
using Xunit;

namespace ValheimEngineOptimizer.Tests
{
    // Frame spikes lower Time.maximumDeltaTime to the throttled step and calm frames bring back
    // the normal one; with "Player Realtime Animations" the moving player's animator catches up
    // with the time the clamped frames lose.
    [Collection("Game")]
    public class FrameBudgetGuardTests
    {
        public FrameBudgetGuardTests(GameFixture game) { game.EnterWorld(); }

        [Fact]
        public void SpikesThrottleTheStepAndThePlayersAnimatorCatchesUp()
        {
            Player p = Player.m_localPlayer;
            Animator animator = p.GetComponentInChildren<Animator>();
            StandInWorld world = WorldPause.AtBase();
            GameFixture.Frames(70); // a piece just placed keeps the player busy for a second
            try
            {
                Plugin.PlayerUnscaledAnimations.Value = true;
                for (int i = 0; i < 4; i++) EngineLoop.RunFrame(0.15f);
                Assert.Equal(Plugin.FrameBudgetThrottledDelta.Value, Time.maximumDeltaTime);

                // Clamped frames run the moving player's animator faster.
                p.SetMoveDir(Vector3.forward);
                EngineLoop.RunFrame(0.15f);
                Assert.Equal(1.35f, animator.speed);
                p.SetMoveDir(Vector3.zero);

                GameFixture.Frames(120);
                Assert.Equal(Plugin.FrameBudgetNormalDelta.Value, Time.maximumDeltaTime);
                Assert.Equal(1f, animator.speed);
            }
            finally
            {
                Plugin.PlayerUnscaledAnimations.Value = false;
                world.enabled = true;
            }
        }
    }
}

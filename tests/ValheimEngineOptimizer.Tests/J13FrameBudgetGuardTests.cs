using UnityEngine;
using Xunit;

namespace ValheimEngineOptimizer.Tests
{
    // J13: frame spikes lower Time.maximumDeltaTime to the throttled step and calm frames bring back
    // the normal one; with "Player Realtime Animations" the moving player's animator catches up
    // with the time the clamped frames lose.
    [Collection("Game")]
    public class J13FrameBudgetGuardTests
    {
        public J13FrameBudgetGuardTests(GameFixture game) { game.EnterWorld(); }

        [Fact]
        public void SpikesThrottleTheStepAndThePlayersAnimatorCatchesUp()
        {
            Player p = Player.m_localPlayer;
            Animator animator = p.GetComponentInChildren<Animator>();
            try
            {
                Plugin.PlayerUnscaledAnimations.Value = true;
                for (int i = 0; i < 6; i++) EngineLoop.RunFrame(0.1f);
                Assert.Equal(Plugin.FrameBudgetThrottledDelta.Value, Time.maximumDeltaTime);

                float fastest = 0f;
                for (int i = 0; i < 5; i++)
                {
                    p.SetMoveDir(Vector3.forward);
                    EngineLoop.RunFrame(0.1f);
                    fastest = Mathf.Max(fastest, animator.speed);
                }
                Assert.Equal(0.1f / 0.09f, fastest, 3);

                GameFixture.Frames(90);
                Assert.Equal(Plugin.FrameBudgetNormalDelta.Value, Time.maximumDeltaTime);
                Assert.Equal(1f, animator.speed);
            }
            finally { Plugin.PlayerUnscaledAnimations.Value = false; }
        }
    }
}

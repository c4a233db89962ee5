/*
 * Reads values the plug-in set while GameFixture started the game. These are QualitySettings
 * upload buffer and time slice against their config entries, fixed physics values, and High
 * process priority. The fixture also records the start screen's frame count, its log and the main
 * thread's priority.
 */
using System.Threading;
using UnityEngine;
using Xunit;

namespace ValheimEngineOptimizer.Tests
{
    // Engine core, intro skipping, thread priority: all applied while the game starts.
    [Collection("Game")]
    public class EngineTests
    {
        public EngineTests(GameFixture game) { }

        [Fact]
        public void EngineCoreSettingsAreAppliedAtStart()
        {
            Assert.Equal(Plugin.AsyncUploadBufferMB.Value, QualitySettings.asyncUploadBufferSize);
            Assert.Equal(Plugin.AsyncUploadTimeSliceMs.Value, QualitySettings.asyncUploadTimeSlice);
            // Fixed values with no config entry behind them.
            Assert.Equal(0.01f, Physics.sleepThreshold);
            Assert.Equal(2, Physics.defaultSolverIterations);
            using (var process = System.Diagnostics.Process.GetCurrentProcess())
                Assert.Equal(System.Diagnostics.ProcessPriorityClass.High, process.PriorityClass);
        }

        [Fact]
        public void StartScreenComesUpWithoutLogosOrIntro()
        {
            // Logos, save notice and health warning would take seven seconds (420 frames).
            Assert.InRange(GameFixture.StartScreenFrames, 1, 60);
            Assert.True(Game.m_hasStartedOnce);
            Assert.DoesNotContain("Playing intro cinematic", GameFixture.Log());
        }

        [Fact]
        public void StartScreenRaisesMainThreadPriority()
        {
            // The fixture set Normal just before the start screen, so AboveNormal comes from
            // starting it.
            Assert.Equal(ThreadPriority.AboveNormal, GameFixture.StartThreadPriority);
        }
    }
}

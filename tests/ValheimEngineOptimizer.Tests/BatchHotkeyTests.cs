/*
 * Presses F9 twice through EngineLoop, running one frame after each press. After the first press
 * it checks the anchor is within 1 m of the player and written to the config file. After the
 * second it checks the anchor is gone in both places. The saved anchors are put back in finally.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using ValheimEngineOptimizer.Modules;
using Xunit;

namespace ValheimEngineOptimizer.Tests
{
    // In game the batch hotkey adds an anchor at the player's position, then removes it; the
    // anchors are kept in "Saved Base Anchors" in the config file.
    [Collection("Game")]
    public class BatchHotkeyTests
    {
        private readonly GameFixture _game;
        public BatchHotkeyTests(GameFixture game) { _game = game; }

        [Fact]
        public void BatchHotkeyAddsThenRemovesTheSavedAnchorAtThePlayer()
        {
            _game.EnterWorld();
            string saved = Plugin.SavedBatchPoints.Value;
            try
            {
                // Emptied first so the first press leaves exactly one anchor, "x,y,z", which the
                // split below expects.
                Plugin.SavedBatchPoints.Value = "";
                EngineLoop.PressKey(KeyCode.F9);
                GameFixture.Frames(1);
                string anchor = Plugin.SavedBatchPoints.Value;
                // Invariant culture keeps parsing independent of the machine's locale.
                float[] a = anchor.Split(',').Select(c => float.Parse(c, CultureInfo.InvariantCulture)).ToArray();
                Assert.True(Vector3.Distance(new Vector3(a[0], a[1], a[2]), Player.m_localPlayer.transform.position) < 1f);
                Assert.Contains("Saved Base Anchors = " + anchor, File.ReadAllText(GameFixture.ConfigPath));

                EngineLoop.PressKey(KeyCode.F9);
                GameFixture.Frames(1);
                Assert.Equal("", Plugin.SavedBatchPoints.Value);
                // Carriage returns are stripped so the check holds with either line ending; the
                // newline right after "= " shows the entry is empty.
                Assert.Contains("Saved Base Anchors = \n", File.ReadAllText(GameFixture.ConfigPath).Replace("\r", ""));
            }
            finally { Plugin.SavedBatchPoints.Value = saved; }
        }
    }
}

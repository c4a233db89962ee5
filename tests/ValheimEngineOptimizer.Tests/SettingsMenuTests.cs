/*
 * Drives the settings overlay through its own controls and checks that each edit reaches the
 * setting and the module behind it. Tooltips, key rebinding, closing with save, and the steppers'
 * clamping are covered too. Rows are found by name, so "Row_" plus the setting's key ties a
 * control to its setting. Each test opens the overlay and, in finally, resets what it edited and
 * closes the overlay. ToggleSettingsMenu toggles, so it is only called while the overlay exists.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using ValheimEngineOptimizer.Modules;
using Xunit;

namespace ValheimEngineOptimizer.Tests
{
    // The menu hotkey opens the overlay; its controls edit settings that reach their modules;
    // reset, tooltip, key rebinding; CLOSE & SAVE writes the file and removes the overlay.
    [Collection("Game")]
    public class SettingsMenuTests
    {
        private readonly GameFixture _game;
        public SettingsMenuTests(GameFixture game) { _game = game; }

        private static Transform Find(GameObject root, string name) =>
            root.GetComponentsInChildren<Transform>(true).First(t => t.name == name);

        private static void Click(Transform row, string control) => Find(row.gameObject, control).GetComponent<Button>().onClick.Invoke();

        [Fact]
        public void HotkeyOpensOverlayWhoseControlsEditSettingsAndCloseSaves()
        {
            _game.EnterWorld();
            EngineLoop.PressKey(KeyCode.F8);
            GameFixture.Frames(1);
            GameObject canvas = GameObject.Find("VPOSettingsCanvas");
            Assert.NotNull(canvas);
            try
            {
                // One row per setting, except those in sections whose name contains "State" or
                // "Compatibility Guard".
                int visible = Plugin.Instance!.Config.Count(kv => !kv.Key.Section.Contains("State") && !kv.Key.Section.Contains("Compatibility Guard"));
                Assert.Equal(visible, canvas.GetComponentsInChildren<Transform>(true).Count(t => t.name.StartsWith("Row_")));

                Transform gcRow = Find(canvas, "Row_GC Control Enabled");
                Click(gcRow, "ToggleBtn");
                Assert.False(Plugin.GcControlEnabled.Value);
                Assert.False(GCPatches.Enabled);
                // Reset goes back to the default, true here, and switches the GC patches on again.
                Click(gcRow, "ResetBtn");
                Assert.True(GCPatches.Enabled);

                // Calls the pointer handler directly with null event data, as no real pointer
                // exists.
                gcRow.GetComponent<VPOTooltipTrigger>().OnPointerEnter(null);
                GameObject tip = Find(canvas, "VPOTooltipPanel").gameObject;
                Assert.True(tip.activeSelf);
                Assert.Equal(Plugin.GcControlEnabled.Description.Description, tip.GetComponentInChildren<Text>().text);

                Transform keyRow = Find(canvas, "Row_Batch Hotkey");
                Click(keyRow, "KeybindBtn");
                // Waits before the key press so that the click that started the rebinding is not
                // taken as the new key.
                GameFixture.Frames(10);
                EngineLoop.PressKey(KeyCode.F7);
                GameFixture.Frames(1);
                Assert.Equal(KeyCode.F7, VPOSettingsMenu.BatchHotkey);
                Click(keyRow, "ResetBtn");
                Assert.Equal(KeyCode.F9, VPOSettingsMenu.BatchHotkey);

                // The file must hold true afterwards, because the reset above restored the value
                // before the save.
                Click(canvas.transform, "CloseBtn");
                GameFixture.Frames(1);
                Assert.True(GameObject.Find("VPOSettingsCanvas") == null);
                Assert.Contains("GC Control Enabled = true", File.ReadAllText(GameFixture.ConfigPath));
            }
            finally
            {
                Plugin.GcControlEnabled.Value = true;
                Plugin.BatchHotkey.Value = KeyCode.F9;
                if (GameObject.Find("VPOSettingsCanvas") != null) VPOSettingsMenu.ToggleSettingsMenu();
            }
        }

        [Fact]
        public void SteppersClampToTheSettingsRange()
        {
            _game.EnterWorld();
            VPOSettingsMenu.ToggleSettingsMenu();
            GameObject canvas = GameObject.Find("VPOSettingsCanvas");
            // A locale with a decimal comma: the fields still read back the values they show.
            CultureInfo culture = CultureInfo.CurrentCulture;
            // With de-DE, 0.55 is shown as "0,55". The down clicks read that text back, so parsing
            // has to follow the current culture.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Transform perFrame = Find(canvas, "Row_Max Batches Per Frame");
                Click(perFrame, "DownBtn");
                // One down click ends at 1, the lower end of the range.
                Assert.Equal(1, Plugin.StaticBatchingMaxPerFrame.Value);
                // Six up clicks from 1 would reach 7 without clamping. The module sees 5, the
                // upper end.
                for (int i = 0; i < 6; i++) Click(perFrame, "UpBtn");
                Assert.Equal(5, StaticBatchingManager.MaxPerFrame);
                Transform cooldown = Find(canvas, "Row_Batch Settle Cooldown (s)");
                Plugin.StaticBatchingSettleCooldown.Value = 0.55f;
                // Brings the shown text to 0.55 so the steppers start from the new value.
                VPOSettingsMenu.RefreshAllUIElements();
                for (int i = 0; i < 2; i++) Click(cooldown, "DownBtn");
                // Two down steps from 0.55 stop at 0.5 instead of going lower.
                Assert.Equal(0.5f, StaticBatchingManager.SettleCooldown);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
                Plugin.StaticBatchingMaxPerFrame.Value = 1;
                Plugin.StaticBatchingSettleCooldown.Value = 2f;
                VPOSettingsMenu.ToggleSettingsMenu();
            }
        }
    }
}

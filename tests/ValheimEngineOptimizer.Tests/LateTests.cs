/*
 * Runs the tests that change global state for the rest of the run, after all others: the conflict
 * guard's late audit on the start screen, the start-screen settings button and hotkey, and
 * unloading the plug-in. TestsByName sorts the cases by method name with ordinal comparison, so
 * the Guard_, Menu_ and Unload_ prefixes fix their order. The menu test uses the start screen the
 * guard test leaves open, or opens one itself. The unload test has to run last because it destroys
 * the plug-in's object and its patches.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using ValheimEngineOptimizer.Modules;
using ValheimEngineOptimizer.Modules.AutoProfile;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace ValheimEngineOptimizer.Tests
{
    // Runs after every other test, in name order: the guard test isolates modules for good, and
    // the last test unloads the plug-in.
    [Collection("Late")]
    [TestCaseOrderer("ValheimEngineOptimizer.Tests.TestsByName", "ValheimEngineOptimizer.Tests")]
    public class LateTests
    {
        private readonly GameFixture _game;
        public LateTests(GameFixture game) { _game = game; }

        /// <summary>
        /// Prefix for the patch of another Harmony ID. Returning true lets the original method run,
        /// so only the patch being present matters.
        /// </summary>
        private static bool ForeignPrefix() => true;

        /// <summary>
        /// True when any prefix, postfix, transpiler or finalizer on the method is declared in the
        /// plug-in's assembly. An unpatched method has no patch info and counts as false.
        /// </summary>
        private static bool HasOurPatch(System.Reflection.MethodBase method)
        {
            Patches info = Harmony.GetPatchInfo(method);
            return info != null && info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers)
                .Any(p => p.PatchMethod.DeclaringType.Assembly == typeof(Plugin).Assembly);
        }

        [Fact]
        public void Guard_KnownModAndForeignHookIsolateTheirModulesAtLateAudit()
        {
            // Back to the start screen: its Awake runs the guard's late audit, which checks the
            // plug-in list again even in KnownOnly mode.
            Chainloader.PluginInfos["com.example.valheim_raft"] = new BepInEx.PluginInfo();
            // KnownOnly holds only while the start screen is entered. The finally block puts
            // Conservative back even if leaving the world throws.
            ModConflictGuard.Sensitivity = ConflictSensitivity.KnownOnly;
            try
            {
                GameFixture.LeaveWorld();
                StandInGame.StartScreen();
            }
            finally { ModConflictGuard.Sensitivity = ConflictSensitivity.Conservative; }
            Assert.Contains("ValheimRAFT", string.Join("\n", ModConflictGuard.GetConflictReport()));

            // The foreign prefix is declared in the test assembly, so HasOurPatch still sees only
            // the plug-in's own patches on SaveWorld.
            var saveWorld = AccessTools.Method(typeof(ZNet), "SaveWorld");
            new Harmony("com.example.othermod").Patch(saveWorld, prefix: new HarmonyMethod(typeof(LateTests), nameof(ForeignPrefix)));
            Chainloader.PluginInfos["com.example.expand_world"] = new BepInEx.PluginInfo();
            // The second audit runs with the foreign hook and one more registered plug-in.
            StandInGame.StartScreen();

            var report = string.Join("\n", ModConflictGuard.GetConflictReport());
            Assert.Contains("ZNet.SaveWorld", report);
            // The isolated modules: static batching is off, the async-save setting is suppressed,
            // and its patch is gone from SaveWorld. Patching is refused, and terrain mesh LOD is
            // suppressed too.
            Assert.False(StaticBatchingManager.Enabled);
            Assert.True(ModConflictGuard.IsConfigSuppressed("Async World Saving"));
            Assert.False(HasOurPatch(saveWorld));
            Assert.False(ModConflictGuard.CanSafelyPatch(typeof(AsyncSavePatches), Plugin.ModGUID, out _));
            Assert.True(ModConflictGuard.IsConfigSuppressed(Plugin.TerrainMeshLodEnabled.Definition.Key));

            // A preset chosen afterwards, and a live edit, leave the isolated modules off.
            GameFixture.WithSettingsRestored(() =>
            {
                // Both a preset and a direct edit of a setting go through the paths that switch
                // modules. The asserts after the block check that the isolated ones stayed off.
                AutoOptimizationManager.ApplyPreset(OptimizationPreset.Potato, saveAsync: false);
                Plugin.StaticBatchingMaxPerFrame.Value = 3;
            });
            Assert.False(StaticBatchingManager.Enabled);
            Assert.False(AsyncSavePatches.Enabled);
            Assert.False(TerrainMeshManager.Enabled);
            Assert.False(ZoneSystemPlaceVegetationPatch.Enabled);
        }

        // The settings menu on the start screen (the guard test above has brought it back): the
        // cloned main-menu button and the hotkey open the overlay, the hotkey closes it again.
        [Fact]
        public void Menu_StartScreenButtonAndHotkeyOpenTheOverlay()
        {
            // A start screen is entered only when none is active.
            if (FejdStartup.instance == null) { GameFixture.LeaveWorld(); StandInGame.StartScreen(); }
            GameObject.Find("Button_VPOSettings").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
            GameFixture.Frames(1);
            Assert.NotNull(GameObject.Find("VPOSettingsCanvas"));
            // F8 toggles the overlay. The third press closes it again, so the unload test starts
            // without it.
            EngineLoop.PressKey(KeyCode.F8);
            GameFixture.Frames(1);
            Assert.True(GameObject.Find("VPOSettingsCanvas") == null);
            EngineLoop.PressKey(KeyCode.F8);
            GameFixture.Frames(1);
            Assert.NotNull(GameObject.Find("VPOSettingsCanvas"));
            EngineLoop.PressKey(KeyCode.F8);
            GameFixture.Frames(1);
        }

        [Fact]
        public void Unload_DestroyingThePluginRemovesItsPatchesAndObjects()
        {
            // Precondition: without at least one patch of ours, the check after the unload would
            // pass by default.
            Assert.Contains(Harmony.GetAllPatchedMethods(), HasOurPatch);
            Object.DestroyImmediate(Plugin.Instance.gameObject);
            // Checks the owners by the plug-in's GUID only. The patch of the other Harmony ID
            // stays on SaveWorld.
            Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.ModGUID));
            // Gives any deferred destruction one frame to finish before the large-scene object is
            // looked up.
            GameFixture.Frames(1);
            Assert.True(GameObject.Find("_VPO_LargeSceneOptimizers") == null);
        }
    }

    /// <summary>
    /// Orders test cases by method name with ordinal comparison, so uppercase prefixes sort by
    /// their code points.
    /// </summary>
    public class TestsByName : ITestCaseOrderer
    {
        public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase =>
            testCases.OrderBy(t => t.TestMethod.Method.Name, System.StringComparer.Ordinal);
    }
}

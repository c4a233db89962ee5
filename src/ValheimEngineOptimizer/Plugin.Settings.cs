/*
 * Loads as a BepInEx plugin that binds every optimizer setting, copies the settings into static
 * fields on the optimisation modules, and then switches those modules on. Awake runs a fixed
 * sequence: legacy config cleanup, binding in BindConfig, runtime setup with its engine
 * and process-priority changes, the one-time copy in SyncConfigToModules, conflict-guard setup,
 * creation of persistent
 * helper objects, and last a per-type Harmony patch pass that asks the conflict guard about each
 * patch class. The ConfigEntry fields are shared static state, and they stay null until BindConfig
 * has run. Update ticks the garbage-collection mode each frame, and OnDestroy removes every patch
 * made under this plugin's Harmony ID.
 */
#nullable enable
using System;
using System.Diagnostics;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using VPO_WATER.Modules.ENGINE;
using ValheimEngineOptimizer.Modules;
using ValheimEngineOptimizer.Modules.Cache;
using ValheimEngineOptimizer.Modules.AutoProfile;

namespace ValheimEngineOptimizer
{
    /// <summary>
    /// Second part of Plugin (the attribute, constants, Awake, BindConfig, Update and OnDestroy
    /// are in Plugin.cs): the setting fields and the one-time copy into the modules.
    /// </summary>
    public partial class Plugin
    {
        /// <summary>
        /// Created at the start of Awake and shared with ModConflictGuard. It stays null if Awake
        /// never ran, which is why OnDestroy uses a null-conditional call.
        /// </summary>
        private Harmony? _harmony;

        // ==========================================
        // CONFIGURATION ENTRIES
        // ==========================================

        // 1. Engine Core
        public static ConfigEntry<int> AsyncUploadBufferMB = null!;
        /// <summary>
        /// Like every ConfigEntry field in this block, it is assigned in BindConfig and marked
        /// null! until then. Reading Value before Awake has called BindConfig throws a
        /// NullReferenceException.
        /// </summary>
        public static ConfigEntry<int> AsyncUploadTimeSliceMs = null!;
        /// <summary>
        /// Stored in the config file under its enum name with High as the default. It is applied
        /// once in Awake through ProcessPriorityManager.ApplyPriority.
        /// </summary>
        public static ConfigEntry<ProcessPriorityMode> ProcessPriority = null!;

        // 2. UI & General
        public static ConfigEntry<KeyCode> MenuHotkey = null!;
        /// <summary>
        /// Both hotkeys are copied into VPOSettingsMenu once in Awake, so the menu holds the values
        /// from startup rather than reading these entries.
        /// </summary>
        public static ConfigEntry<KeyCode> BatchHotkey = null!;
        /// <summary>
        /// Copied into SceneLoaderPatch.SkipIntro by SyncConfigToModules.
        /// </summary>
        public static ConfigEntry<bool> SkipIntro = null!;

        // 3. Memory & GC
        public static ConfigEntry<bool> GcControlEnabled = null!;
        /// <summary>
        /// This entry and the async-save entry are copied to JitPatches.Enabled and
        /// AsyncSavePatches.Enabled during startup.
        /// </summary>
        public static ConfigEntry<bool> JitWarmupEnabled = null!;
        public static ConfigEntry<bool> AsyncSaveEnabled = null!;

        // 4. Frame Budget & Physics
        public static ConfigEntry<bool> FrameBudgetGuardEnabled = null!;
        /// <summary>
        /// The threshold and the two delta limits are each clamped on their own by their
        /// AcceptableValueRange, so nothing here keeps ThrottledDelta below NormalDelta. For
        /// example, a file holding 0.1 and 0.03 loads unchanged.
        /// </summary>
        public static ConfigEntry<float> FrameBudgetThresholdMs = null!;
        public static ConfigEntry<float> FrameBudgetThrottledDelta = null!;
        public static ConfigEntry<float> FrameBudgetNormalDelta = null!;
        /// <summary>
        /// Handed to FrameBudgetGuard.PlayerUnscaledAnimations together with the other frame-budget
        /// values.
        /// </summary>
        public static ConfigEntry<bool> PlayerUnscaledAnimations = null!;

        // 5. Vegetation & Terrain
        public static ConfigEntry<bool> VegetationSpawnOptimized = null!;
        /// <summary>
        /// Decides whether Awake calls TerrainMeshCache.Initialize, and is also copied to
        /// TerrainMeshCache.Enabled.
        /// </summary>
        public static ConfigEntry<bool> TerrainMeshCacheEnabled = null!;
        public static ConfigEntry<int> TerrainMeshCacheMaxMB = null!;

        // 6. Graphics, LOD & Rendering
        public static ConfigEntry<float> DefaultLayerCullDist = null!;
        /// <summary>
        /// Both distances are assigned to RenderOptimizer and SceneLODOptimizer before
        /// RenderOptimizer.ApplySettings runs.
        /// </summary>
        public static ConfigEntry<float> SceneLODFarDist = null!;
        public static ConfigEntry<bool> GPUInstancingEnabled = null!;
        public static ConfigEntry<bool> StaticBatchingEnabled = null!;
        /// <summary>
        /// Defaults to false, unlike most switches in this class, which default to true.
        /// </summary>
        public static ConfigEntry<bool> StaticBatchingAutoRun = null!;
        public static ConfigEntry<float> StaticBatchingSettleCooldown = null!;
        public static ConfigEntry<int> StaticBatchingMaxPerFrame = null!;
        /// <summary>
        /// Kept as plain text in the config file and handed unchanged to
        /// StaticBatchingManager.SavedBatchPoints.
        /// </summary>
        public static ConfigEntry<string> SavedBatchPoints = null!;
        public static ConfigEntry<bool> LODGenerationEnabled = null!;
        /// <summary>
        /// The LOD1 and LOD2 quality ranges overlap between 0.1 and 0.5, and no check here orders
        /// one against the other.
        /// </summary>
        public static ConfigEntry<float> LOD1Quality = null!;
        public static ConfigEntry<float> LOD2Quality = null!;
        /// <summary>
        /// Clamped to 150–5000 and copied to LODGenerator.MinVertexCount.
        /// </summary>
        public static ConfigEntry<int> LODMinVertexCount = null!;
        public static ConfigEntry<bool> VanillaCameraCacheEnabled = null!;

        // 7. Textures & Particles
        public static ConfigEntry<bool> MipmapStreamingEnabled = null!;
        /// <summary>
        /// The range starts at 0, so a zero budget is accepted and passed on to TextureOptimizer as
        /// it is.
        /// </summary>
        public static ConfigEntry<int> MipmapStreamingBudgetMB = null!;
        public static ConfigEntry<int> MipmapStreamingMaxLevelReduction = null!;
        /// <summary>
        /// Defaults to false. It is bound in the same section as mipmap streaming, and all of these
        /// values reach TextureOptimizer together.
        /// </summary>
        public static ConfigEntry<bool> TextureOptimizationEnabled = null!;
        public static ConfigEntry<float> TextureDownscaleMultiplier = null!;
        public static ConfigEntry<bool> TorchOptimizerEnabled = null!;
        public static ConfigEntry<float> TorchParticleLifetime = null!;
        public static ConfigEntry<bool> SmokeOptimizationEnabled = null!;
        /// <summary>
        /// Decides whether Awake calls ObjectPoolManager.Initialize, and is also copied to
        /// ObjectPoolManager.Enabled.
        /// </summary>
        public static ConfigEntry<bool> ObjectPoolingEnabled = null!;

        // 8. Lights & Occlusion
        public static ConfigEntry<bool> LightCullingEnabled = null!;

        // 9. AI & Character Logic
        public static ConfigEntry<bool> AiOptimizationEnabled = null!;
        public static ConfigEntry<float> PathCacheDistance = null!;
        /// <summary>
        /// Clamped to 2–20 and copied to PathfindingScheduler.MaxRequestsPerFrame.
        /// </summary>
        public static ConfigEntry<int> MaxPathRequestsPerFrame = null!;
        public static ConfigEntry<bool> CharacterPhysicsLODEnabled = null!;
        /// <summary>
        /// The near range (10–40) and the far range (30–100) overlap, so a near distance above the
        /// far one, such as 40 and 30, is accepted as it is.
        /// </summary>
        public static ConfigEntry<float> CharacterPhysicsLODNearDist = null!;
        public static ConfigEntry<float> CharacterPhysicsLODFarDist = null!;
        /// <summary>
        /// The five tamed-idle entries are copied into TamedIdleOptimizer as a group.
        /// </summary>
        public static ConfigEntry<bool> TamedIdleEnabled = null!;
        public static ConfigEntry<float> TamedIdleDistanceFromCombat = null!;
        public static ConfigEntry<float> TamedIdleBaseDetectionRadius = null!;
        public static ConfigEntry<bool> TamedIdleDisableColliders = null!;
        public static ConfigEntry<float> TamedIdleWakeUpDistance = null!;

        // 10. Network & Chunky
        public static ConfigEntry<bool> ZDOSmartSortingEnabled = null!;
        public static ConfigEntry<bool> MinimapOptimizationEnabled = null!;
        /// <summary>
        /// Controls whether Awake creates the ChunkyManager object, and also sets
        /// ChunkyManager.Enabled.
        /// </summary>
        public static ConfigEntry<bool> ChunkyEnabled = null!;
        public static ConfigEntry<float> ChunkyGenDelay = null!;
        /// <summary>
        /// An integer FPS value clamped to 15–60 and copied to ChunkyManager.MinFPS.
        /// </summary>
        public static ConfigEntry<int> ChunkyMinFPS = null!;

        /// <summary>
        /// Assigned as the first step of Awake, so it is null only before the plugin has loaded.
        /// </summary>
        public static Plugin? Instance { get; private set; }

        /// <summary>
        /// Copies each bound value into static fields on the modules once, during Awake, and this
        /// method does not recopy entries edited later. Two steps act instead of only copying:
        /// RenderOptimizer.ApplySettings and TextureOptimizer.ApplyTextureQuality, each placed
        /// after the fields that belong to it have been set.
        /// </summary>
        private void SyncConfigToModules()
        {
            SceneLoaderPatch.SkipIntro = SkipIntro.Value;
            GCPatches.Enabled = GcControlEnabled.Value;
            JitPatches.Enabled = JitWarmupEnabled.Value;
            AsyncSavePatches.Enabled = AsyncSaveEnabled.Value;
            // Set before Awake adds the FrameBudgetGuard component, so the component starts with
            // these values.
            FrameBudgetGuard.Enabled = FrameBudgetGuardEnabled.Value;
            FrameBudgetGuard.ThresholdMs = FrameBudgetThresholdMs.Value;
            FrameBudgetGuard.ThrottledDelta = FrameBudgetThrottledDelta.Value;
            FrameBudgetGuard.NormalDelta = FrameBudgetNormalDelta.Value;
            FrameBudgetGuard.PlayerUnscaledAnimations = PlayerUnscaledAnimations.Value;
            ZoneSystemPlaceVegetationPatch.Enabled = VegetationSpawnOptimized.Value;
            // Set before Awake calls TerrainMeshCache.Initialize.
            TerrainMeshCache.Enabled = TerrainMeshCacheEnabled.Value;
            TerrainMeshCache.MaxMemoryMB = TerrainMeshCacheMaxMB.Value;
            GPUInstancingManager.Enabled = GPUInstancingEnabled.Value;

            // Runs here, before the static batching settings are assigned.
            OptimizationTierResolver.Initialize("");
            StaticBatchingManager.Enabled = StaticBatchingEnabled.Value;
            StaticBatchingManager.AutoRun = StaticBatchingAutoRun.Value;
            StaticBatchingManager.SettleCooldown = StaticBatchingSettleCooldown.Value;
            StaticBatchingManager.MaxPerFrame = StaticBatchingMaxPerFrame.Value;
            // Passed through as the raw stored string.
            StaticBatchingManager.SavedBatchPoints = SavedBatchPoints.Value;
            LODGenerator.Enabled = LODGenerationEnabled.Value;
            LODGenerator.LOD1Quality = LOD1Quality.Value;
            LODGenerator.LOD2Quality = LOD2Quality.Value;
            LODGenerator.MinVertexCount = LODMinVertexCount.Value;
            // The RenderOptimizer and SceneLODOptimizer distances are both set before the
            // ApplySettings call two lines below.
            RenderOptimizer.DefaultLayerCullDistance = DefaultLayerCullDist.Value;
            SceneLODOptimizer.FarDistance = SceneLODFarDist.Value;
            // Called after DefaultLayerCullDistance is assigned, so any use it makes of that field
            // sees the configured value.
            RenderOptimizer.ApplySettings();
            VanillaCameraCachePatches.Enabled = VanillaCameraCacheEnabled.Value;
            // All five texture fields are assigned before ApplyTextureQuality, so it runs with the
            // complete set from this load.
            TextureOptimizer.MipmapStreamingEnabled = MipmapStreamingEnabled.Value;
            TextureOptimizer.MipmapStreamingBudgetMB = MipmapStreamingBudgetMB.Value;
            TextureOptimizer.MipmapStreamingMaxLevelReduction = MipmapStreamingMaxLevelReduction.Value;
            TextureOptimizer.TextureOptimizationEnabled = TextureOptimizationEnabled.Value;
            TextureOptimizer.TextureDownscaleMultiplier = TextureDownscaleMultiplier.Value;
            TextureOptimizer.ApplyTextureQuality();
            TorchOptimizer.Enabled = TorchOptimizerEnabled.Value;
            TorchOptimizer.TorchParticleLifetime = TorchParticleLifetime.Value;
            SmokePatch.Enabled = SmokeOptimizationEnabled.Value;
            // Set before ObjectPoolManager.Initialize, which Awake calls after this method
            // returns.
            ObjectPoolManager.Enabled = ObjectPoolingEnabled.Value;
            VPOLightCullingManager.Enabled = LightCullingEnabled.Value;
            // Set before Awake calls AIOptimizerManager.Initialize.
            AIPatches.Enabled = AiOptimizationEnabled.Value;
            PathfindingScheduler.MaxRequestsPerFrame = MaxPathRequestsPerFrame.Value;
            CharacterPhysicsLODPatches.Enabled = CharacterPhysicsLODEnabled.Value;
            CharacterPhysicsLODPatches.NearDistance = CharacterPhysicsLODNearDist.Value;
            CharacterPhysicsLODPatches.FarDistance = CharacterPhysicsLODFarDist.Value;
            // The tamed-idle switch and its four parameters are assigned together.
            TamedIdleOptimizer.Enabled = TamedIdleEnabled.Value;
            TamedIdleOptimizer.DistanceFromCombat = TamedIdleDistanceFromCombat.Value;
            TamedIdleOptimizer.BaseDetectionRadius = TamedIdleBaseDetectionRadius.Value;
            TamedIdleOptimizer.DisableColliders = TamedIdleDisableColliders.Value;
            TamedIdleOptimizer.WakeUpDistance = TamedIdleWakeUpDistance.Value;
            ZDOOptimizer.Enabled = ZDOSmartSortingEnabled.Value;
            MinimapOptimizer.Enabled = MinimapOptimizationEnabled.Value;
            // Set before Awake adds the ChunkyManager component, together with the delay and
            // minimum FPS on the next lines.
            ChunkyManager.Enabled = ChunkyEnabled.Value;
            ChunkyManager.GenDelay = ChunkyGenDelay.Value;
            ChunkyManager.MinFPS = ChunkyMinFPS.Value;
        }
    }
}

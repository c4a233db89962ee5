/*
 * Switches the mod between three fixed tuning profiles and remembers which one was chosen.
 * Initialize binds the remembered choice as a config entry. ApplyPreset then writes one of three
 * value tables into the plugin's config entries through SetVal, records the choice, calls
 * RuntimeConfigDispatcher.SyncAll once, and queues a save on the thread pool. A static flag makes
 * a re-entrant ApplyPreset call return at once while a table is being written.
 * GetLocalizedPresetName builds menu labels with the same four-language helper used for the
 * setting text.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BepInEx.Configuration;

namespace ValheimEngineOptimizer.Modules.AutoProfile
{
    /// <summary>
    /// Normal is the first member, so it is the enum's default value and also the fallback case in
    /// both switches below.
    /// </summary>
    public enum OptimizationPreset
    {
        Normal,
        Potato,
        High
    }

    public static class AutoOptimizationManager
    {
        /// <summary>
        /// Stays null until Initialize runs with a non-null config, which is why ApplyPreset checks
        /// it before writing.
        /// </summary>
        public static ConfigEntry<OptimizationPreset> SelectedPreset;

        /// <summary>
        /// Set for the whole of ApplyPreset, so a call that arrives while entries are being written
        /// (for example from a SettingChanged handler) returns without doing anything.
        /// </summary>
        private static bool _isApplying = false;

        public static void Initialize(ConfigFile config)
        {
            if (config == null) return;
            // Each call takes the English, Russian, Ukrainian and Spanish texts, in that order.
            string section = ConfigLocalization.Name("0. Optimization Preset", "0. Шаблон конфигурации", "0. Шаблон конфігурації", "0. Plantilla de Optimización");
            string key     = ConfigLocalization.Name("Active Preset Profile", "Текущий шаблон", "Поточний шаблон", "Plantilla Activa");
            string desc    = LocalizationHelper.T(
                "Optimization template:\n- Normal: balanced mod defaults.\n- Potato: maximum performance for low-end PCs.\n- High: maximum quality (closest to vanilla).",
                "Шаблон оптимизации:\n- Нормальный: базовые настройки мода по умолчанию.\n- Картошка: максимальный FPS для слабых ПК.\n- High: максимальное качество (минимум отличий от ванилы).",
                "Шаблон оптимізації:\n- Нормальний: базові налаштування мода за замовчуванням.\n- Картопля: максимальний FPS для слабких ПК.\n- High: максимальна якість (мінімум відмінностей від ваніли).",
                "Plantilla de optimización:\n- Normal: valores predeterminados equilibrados.\n- Patata: máximo rendimiento para PC de bajos recursos.\n- High: máxima calidad (más cercano a vanilla)."
            );

            // The section and key are stored under their English names; a choice saved under a
            // translated name is carried over by ConfigLocalization.Migrate. Normal is used when
            // nothing is saved.
            SelectedPreset = config.Bind(section, key, OptimizationPreset.Normal, desc);
        }

        public static void ApplyPreset(OptimizationPreset preset, bool saveAsync = true)
        {
            if (_isApplying) return;
            _isApplying = true;

            // The finally block clears the flag even if a table or the sync throws, so later calls
            // are not locked out.
            try
            {
                // An enum value that is not Potato or High falls through to the Normal table.
                switch (preset)
                {
                    case OptimizationPreset.Potato:
                        ApplyPotatoPreset();
                        break;
                    case OptimizationPreset.High:
                        ApplyHighPreset();
                        break;
                    case OptimizationPreset.Normal:
                    default:
                        ApplyNormalPreset();
                        break;
                }

                // The choice is recorded only after its table has been fully written.
                if (SelectedPreset != null)
                {
                    SelectedPreset.Value = preset;
                }

                // Called once, after every entry and the choice are set, and before the save is
                // queued.
                RuntimeConfigDispatcher.SyncAll();

                // The save runs on the thread pool and is not awaited, so the flag is cleared
                // before it finishes. Any exception is swallowed, so a failed save leaves the
                // values in memory only. Passing false skips saving entirely; it does not save
                // synchronously.
                if (saveAsync && Plugin.Instance != null)
                {
                    Task.Run(() =>
                    {
                        try { Plugin.Instance.Config.Save(); } catch { }
                    });
                }
            }
            finally
            {
                _isApplying = false;
            }
        }

        /// <summary>
        /// All three tables write the same entries in the same order, so switching presets leaves
        /// no value from the previous one behind; a new setting must be added to each table. This
        /// table has the smallest budgets and distances and turns every reduction on.
        /// </summary>
        private static void ApplyPotatoPreset()
        {
            SetVal(Plugin.AsyncUploadBufferMB, 32);
            SetVal(Plugin.AsyncUploadTimeSliceMs, 4);
            SetVal(Plugin.ProcessPriority, ProcessPriorityMode.High);
            SetVal(Plugin.GcControlEnabled, true);
            SetVal(Plugin.JitWarmupEnabled, true);
            SetVal(Plugin.AsyncSaveEnabled, true);
            SetVal(Plugin.FrameBudgetGuardEnabled, true);
            // 33 ms is about one frame at 30 fps (1000 / 33 ≈ 30); Normal writes 28 ms (about 36
            // fps) and High writes 22 ms (about 45 fps).
            SetVal(Plugin.FrameBudgetThresholdMs, 33f);
            SetVal(Plugin.FrameBudgetThrottledDelta, 0.04f);
            SetVal(Plugin.FrameBudgetNormalDelta, 0.06f);
            SetVal(Plugin.PlayerUnscaledAnimations, true);
            SetVal(Plugin.VegetationSpawnOptimized, true);

            SetVal(Plugin.TerrainMeshCacheEnabled, true);
            // The cache cap doubles per tier (16, 32 and 64 MB), as the upload buffer does (32, 64
            // and 128 MB).
            SetVal(Plugin.TerrainMeshCacheMaxMB, 16);
            SetVal(Plugin.GPUInstancingEnabled, true);
            SetVal(Plugin.StaticBatchingEnabled, true);
            SetVal(Plugin.StaticBatchingAutoRun, true);
            // Potato's distances are 75 and 110; Normal's are 110 and 180; High's are 250 and 350.
            SetVal(Plugin.SceneLODFarDist, 75f);
            SetVal(Plugin.DefaultLayerCullDist, 110f);
            SetVal(Plugin.LODGenerationEnabled, true);
            SetVal(Plugin.LOD1Quality, 0.35f);
            SetVal(Plugin.LOD2Quality, 0.1f);
            SetVal(Plugin.VanillaCameraCacheEnabled, true);

            SetVal(Plugin.MipmapStreamingEnabled, true);
            // The budget doubles per tier (256, 512 and 1024 MB) while the maximum level reduction
            // falls (3, 2 and 1).
            SetVal(Plugin.MipmapStreamingBudgetMB, 256);
            SetVal(Plugin.MipmapStreamingMaxLevelReduction, 3);
            SetVal(Plugin.TextureOptimizationEnabled, true);
            // Normal writes the same 0.5 but turns TextureOptimizationEnabled off.
            SetVal(Plugin.TextureDownscaleMultiplier, 0.5f);
            SetVal(Plugin.TorchOptimizerEnabled, true);
            SetVal(Plugin.TorchParticleLifetime, 0.4f);
            SetVal(Plugin.SmokeOptimizationEnabled, true);
            SetVal(Plugin.ObjectPoolingEnabled, true);
            SetVal(Plugin.LightCullingEnabled, true);

            SetVal(Plugin.AiOptimizationEnabled, true);
            SetVal(Plugin.PathCacheDistance, 4.0f);
            // Path requests per frame are 2 here, against 5 in Normal and 8 in High, with the
            // largest cache distance of the three tables (4.0).
            SetVal(Plugin.MaxPathRequestsPerFrame, 2);
            SetVal(Plugin.CharacterPhysicsLODEnabled, true);
            // The near and far distances are 12 and 32 here, 20 and 50 in Normal, and 25 and 65 in
            // High.
            SetVal(Plugin.CharacterPhysicsLODNearDist, 12f);
            SetVal(Plugin.CharacterPhysicsLODFarDist, 32f);
            SetVal(Plugin.TamedIdleEnabled, true);
            SetVal(Plugin.TamedIdleDisableColliders, true);
            SetVal(Plugin.ZDOSmartSortingEnabled, true);
            SetVal(Plugin.MinimapOptimizationEnabled, true);
            SetVal(Plugin.ChunkyEnabled, true);
            SetVal(Plugin.ChunkyGenDelay, 0.5f);
            // Normal and High both write a delay of 0.4 and a minimum of 35; High does so with
            // Chunky disabled.
            SetVal(Plugin.ChunkyMinFPS, 30);
        }

        /// <summary>
        /// Has the same switches as Potato, except that texture optimization, static batching
        /// auto-run and tamed-idle collider disabling are off. Its budgets and distances are
        /// larger.
        /// </summary>
        private static void ApplyNormalPreset()
        {
            SetVal(Plugin.AsyncUploadBufferMB, 64);
            SetVal(Plugin.AsyncUploadTimeSliceMs, 8);
            SetVal(Plugin.ProcessPriority, ProcessPriorityMode.High);
            SetVal(Plugin.GcControlEnabled, true);
            SetVal(Plugin.JitWarmupEnabled, true);
            SetVal(Plugin.AsyncSaveEnabled, true);
            SetVal(Plugin.FrameBudgetGuardEnabled, true);
            SetVal(Plugin.FrameBudgetThresholdMs, 28f);
            SetVal(Plugin.FrameBudgetThrottledDelta, 0.045f);
            SetVal(Plugin.FrameBudgetNormalDelta, 0.07f);
            SetVal(Plugin.PlayerUnscaledAnimations, true);
            SetVal(Plugin.VegetationSpawnOptimized, true);

            SetVal(Plugin.TerrainMeshCacheEnabled, true);
            SetVal(Plugin.TerrainMeshCacheMaxMB, 32);
            SetVal(Plugin.GPUInstancingEnabled, true);
            SetVal(Plugin.StaticBatchingEnabled, true);
            SetVal(Plugin.StaticBatchingAutoRun, false);
            SetVal(Plugin.SceneLODFarDist, 110f);
            SetVal(Plugin.DefaultLayerCullDist, 180f);
            SetVal(Plugin.LODGenerationEnabled, true);
            SetVal(Plugin.LOD1Quality, 0.5f);
            SetVal(Plugin.LOD2Quality, 0.15f);
            SetVal(Plugin.VanillaCameraCacheEnabled, true);

            SetVal(Plugin.MipmapStreamingEnabled, true);
            SetVal(Plugin.MipmapStreamingBudgetMB, 512);
            SetVal(Plugin.MipmapStreamingMaxLevelReduction, 2);
            SetVal(Plugin.TextureOptimizationEnabled, false);
            SetVal(Plugin.TextureDownscaleMultiplier, 0.5f);
            SetVal(Plugin.TorchOptimizerEnabled, true);
            SetVal(Plugin.TorchParticleLifetime, 0.8f);
            SetVal(Plugin.SmokeOptimizationEnabled, true);
            SetVal(Plugin.ObjectPoolingEnabled, true);
            SetVal(Plugin.LightCullingEnabled, true);

            SetVal(Plugin.AiOptimizationEnabled, true);
            SetVal(Plugin.PathCacheDistance, 2.0f);
            SetVal(Plugin.MaxPathRequestsPerFrame, 5);
            SetVal(Plugin.CharacterPhysicsLODEnabled, true);
            SetVal(Plugin.CharacterPhysicsLODNearDist, 20f);
            SetVal(Plugin.CharacterPhysicsLODFarDist, 50f);
            SetVal(Plugin.TamedIdleEnabled, true);
            SetVal(Plugin.TamedIdleDisableColliders, false);
            SetVal(Plugin.ZDOSmartSortingEnabled, true);
            SetVal(Plugin.MinimapOptimizationEnabled, true);
            SetVal(Plugin.ChunkyEnabled, true);
            SetVal(Plugin.ChunkyGenDelay, 0.4f);
            SetVal(Plugin.ChunkyMinFPS, 35);
        }

        /// <summary>
        /// Turns off most reductions, including the frame-budget guard, static batching, LOD
        /// generation, mipmap streaming, texture, torch, smoke and light work, AI, character
        /// physics LOD, tamed idle, minimap and Chunky. It still writes their tuning numbers, so
        /// every entry gets a defined value. Priority drops to AboveNormal.
        /// </summary>
        private static void ApplyHighPreset()
        {
            SetVal(Plugin.AsyncUploadBufferMB, 128);
            SetVal(Plugin.AsyncUploadTimeSliceMs, 12);
            SetVal(Plugin.ProcessPriority, ProcessPriorityMode.AboveNormal);
            SetVal(Plugin.GcControlEnabled, true);
            SetVal(Plugin.JitWarmupEnabled, true);
            SetVal(Plugin.AsyncSaveEnabled, true);
            SetVal(Plugin.FrameBudgetGuardEnabled, false);
            SetVal(Plugin.FrameBudgetThresholdMs, 22f);
            SetVal(Plugin.FrameBudgetThrottledDelta, 0.05f);
            SetVal(Plugin.FrameBudgetNormalDelta, 0.08f);
            SetVal(Plugin.PlayerUnscaledAnimations, true);
            SetVal(Plugin.VegetationSpawnOptimized, true);

            SetVal(Plugin.TerrainMeshCacheEnabled, true);
            SetVal(Plugin.TerrainMeshCacheMaxMB, 64);
            SetVal(Plugin.GPUInstancingEnabled, true);
            SetVal(Plugin.StaticBatchingEnabled, false);
            SetVal(Plugin.StaticBatchingAutoRun, false);
            SetVal(Plugin.SceneLODFarDist, 250f);
            SetVal(Plugin.DefaultLayerCullDist, 350f);
            SetVal(Plugin.LODGenerationEnabled, false);
            SetVal(Plugin.LOD1Quality, 0.6f);
            SetVal(Plugin.LOD2Quality, 0.2f);
            SetVal(Plugin.VanillaCameraCacheEnabled, true);

            SetVal(Plugin.MipmapStreamingEnabled, false);
            SetVal(Plugin.MipmapStreamingBudgetMB, 1024);
            SetVal(Plugin.MipmapStreamingMaxLevelReduction, 1);
            SetVal(Plugin.TextureOptimizationEnabled, false);
            SetVal(Plugin.TextureDownscaleMultiplier, 1.0f);
            SetVal(Plugin.TorchOptimizerEnabled, false);
            SetVal(Plugin.TorchParticleLifetime, 1.0f);
            SetVal(Plugin.SmokeOptimizationEnabled, false);
            SetVal(Plugin.ObjectPoolingEnabled, true);
            SetVal(Plugin.LightCullingEnabled, false);

            SetVal(Plugin.AiOptimizationEnabled, false);
            SetVal(Plugin.PathCacheDistance, 1.5f);
            SetVal(Plugin.MaxPathRequestsPerFrame, 8);
            SetVal(Plugin.CharacterPhysicsLODEnabled, false);
            SetVal(Plugin.CharacterPhysicsLODNearDist, 25f);
            SetVal(Plugin.CharacterPhysicsLODFarDist, 65f);
            SetVal(Plugin.TamedIdleEnabled, false);
            SetVal(Plugin.TamedIdleDisableColliders, false);
            SetVal(Plugin.ZDOSmartSortingEnabled, true);
            SetVal(Plugin.MinimapOptimizationEnabled, false);
            SetVal(Plugin.ChunkyEnabled, false);
            SetVal(Plugin.ChunkyGenDelay, 0.4f);
            SetVal(Plugin.ChunkyMinFPS, 35);
        }

        /// <summary>
        /// Ignores a null entry, which means a setting the plugin never bound is skipped. It writes
        /// only when the value differs under EqualityComparer&lt;T&gt;.Default, so floats must
        /// match exactly: 0.5f against 0.5000001f counts as a change.
        /// </summary>
        private static void SetVal<T>(ConfigEntry<T> entry, T value)
        {
            if (entry != null && !EqualityComparer<T>.Default.Equals(entry.Value, value))
            {
                entry.Value = value;
            }
        }

        /// <summary>
        /// Any value other than Potato or High gets the Normal label, matching the fallback in
        /// ApplyPreset.
        /// </summary>
        public static string GetLocalizedPresetName(OptimizationPreset preset)
        {
            switch (preset)
            {
                case OptimizationPreset.Potato:
                    return LocalizationHelper.T("Potato (Max FPS)", "Картошка (Макс. FPS)", "Картопля (Макс. FPS)", "Patata (Máximo FPS)");
                case OptimizationPreset.High:
                    return LocalizationHelper.T("High (Vanilla+)", "Высокие (Vanilla+)", "Високі (Vanilla+)", "Alto (Vanilla+)");
                case OptimizationPreset.Normal:
                default:
                    return LocalizationHelper.T("Normal (Default)", "Нормальный (Базовый)", "Нормальний (Базовий)", "Normal (Estándar)");
            }
        }
    }
}

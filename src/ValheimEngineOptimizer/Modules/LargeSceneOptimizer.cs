/*
 * Binds and migrates the config entries for large-scene optimizations, and checks whether other
 * Harmony owners have patched a method. Initialize binds every entry under one localized section,
 * and turns batching, the shadow budget and adaptive resolution off by default when the High
 * preset is selected. MigrateDefaults runs once per config file, tracked by a revision entry. It
 * backs up the file, and under the Normal preset it swaps old default values of several shared
 * Plugin settings for new ones, keeping any value the user changed. MigrateDefaults reads
 * SelectedPreset.Value directly, so the preset and the Plugin entries must be bound first.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using static ValheimEngineOptimizer.Plugin;

namespace ValheimEngineOptimizer.Modules
{
    public static class LargeSceneCompatibility
    {
        /// <summary>
        /// Returns true when the method has at least one prefix or transpiler whose owner is not
        /// the listed id. Postfixes and finalizers are not checked, and a method that is missing or
        /// unpatched gives false.
        /// </summary>
        public static bool HasForeignControl(Type type, string methodName)
        {
            MethodInfo method = AccessTools.Method(type, methodName);
            Patches info = method != null ? Harmony.GetPatchInfo(method) : null;
            if (info == null) return false;
            foreach (Patch patch in info.Prefixes)
                if (patch.owner != "com.Dalnono.ValheimPerformanceOverhaul_WATER") return true;
            foreach (Patch patch in info.Transpilers)
                if (patch.owner != "com.Dalnono.ValheimPerformanceOverhaul_WATER") return true;
            return false;
        }
    }

    public static class LargeSceneConfig
    {
        /// <summary>
        /// These stay null until Initialize binds them.
        /// </summary>
        public static ConfigEntry<bool> SectorCache, SupportCache, DungeonBroadPhase, BaseBatching, ShadowBudget, AdaptiveResolution, Diagnostics;
        public static ConfigEntry<int> BaseBatchVertexBudget, PointShadowLimit, TargetFPS;
        public static ConfigEntry<float> ShadowDistance, MinimumRenderScale;

        public static void Initialize(ConfigFile config)
        {
            // If the preset entry is null, the null-conditional yields null, so the result counts
            // as not High.
            bool high = AutoProfile.AutoOptimizationManager.SelectedPreset?.Value == AutoProfile.OptimizationPreset.High;
            // Name records the translations for display and migration and returns the English
            // text, which is the section name written to the file.
            string s = ConfigLocalization.Name("11. Large Scene Optimizations", "11. Оптимизация больших сцен", "11. Оптимізація великих сцен", "11. Optimización de escenas grandes");
            SectorCache = config.Bind(s, "Sector Scene Cache", true, "Пропускает повторные обходы неизменившихся секторов. Новые объекты, смена зоны и незавершенная загрузка обрабатываются сразу; резервная проверка каждые 250 мс.");
            SupportCache = config.Bind(s, "Structure Dependency Cache", true, "Повторно использует результат расчета опор только при неизменных соседях, трансформациях и геометрии. Строительство, разрушение и ClearCachedSupport сбрасывают кэш. Резервный пересчет через 5 секунд.");
            DungeonBroadPhase = config.Bind(s, "Dungeon Collision Broad Phase", true, "Отсеивает заведомо непересекающиеся комнаты перед ComputePenetration. Порядок комнат, seed и ванильная точная проверка сохраняются.");
            // The default is the opposite of the High preset: true under Normal, false under High.
            // ShadowBudget and AdaptiveResolution below follow the same rule.
            BaseBatching = config.Bind(s, "Base Renderer Batching", !high, "Объединяет совместимые неподвижные рендеры построек небольшими группами. Не меняет иерархию, коллайдеры и ZDO. Динамические объекты исключены; индивидуальные property blocks сохраняются родным Built-in renderer. Полный откат требует перезагрузки мира.");
            // The range keeps the budget between 60000 and 2000000 vertices.
            BaseBatchVertexBudget = config.Bind(s, "Base Batch Vertex Budget", 1000000, new ConfigDescription("Общий предел копируемой геометрии баз за загрузку мира. Ограничивает дополнительную память статических батчей.", new AcceptableValueRange<int>(60000, 2000000)));
            ShadowBudget = config.Bind(s, "Shadow Budget Enabled", !high, "Ограничивает дальность теней и число локальных теневых источников через настройки Unity/LightLod. Не включает выключенные печи и источники света. Уменьшает качество теней.");
            ShadowDistance = config.Bind(s, "Maximum Shadow Distance", 80f, new ConfigDescription("Верхний предел дальности теней. Более низкая настройка игры сохраняется.", new AcceptableValueRange<float>(40f, 150f)));
            PointShadowLimit = config.Bind(s, "Maximum Point Light Shadows", 2, new ConfigDescription("Верхний предел локальных теней. Световой вклад источников сохраняется; меняются только тени.", new AcceptableValueRange<int>(0, 8)));
            AdaptiveResolution = config.Bind(s, "GPU Adaptive Resolution", !high, "Меняет внутреннее разрешение через родной UpscaledFrameBuffer только при доступных замерах GPU. Интерфейс остается в разрешении экрана. При отсутствии GPU timings ничего не меняет; отключается во время меню/загрузки.");
            TargetFPS = config.Bind(s, "Adaptive Target FPS", 60, new ConfigDescription("Целевой FPS для GPU-бюджета; не ограничивает FPS и не ускоряет CPU-генерацию.", new AcceptableValueRange<int>(30, 144)));
            MinimumRenderScale = config.Bind(s, "Minimum Internal Render Scale", 0.75f, new ConfigDescription("Минимальный линейный масштаб внутреннего рендера относительно пользовательского разрешения, с потерей четкости.", new AcceptableValueRange<float>(0.5f, 1f)));
            Diagnostics = config.Bind(s, "Log Large Scene Diagnostics", false, "Раз в 30 секунд выводит счетчики пропущенных обходов/расчетов и сокращенных проверок комнат. Генерация дольше 50 мс логируется отдельной строкой с временами размещения комнат, проверки пересечений и SnapToGround.");
        }

        public static void MigrateDefaults(ConfigFile config)
        {
            // Bound in a separate "State" section, so this counter sits apart from the user-facing
            // settings.
            ConfigEntry<int> revision = config.Bind("State", "Large Scene Defaults Revision", 0, "Internal migration version.");
            // Revision 1 means this migration is done; it is raised to 1 at the end, including
            // when the preset is not Normal.
            if (revision.Value >= 1) return;
            // A backup is made only when the config file exists and no backup exists yet, so an
            // earlier backup is never overwritten. A failed copy is logged and the migration
            // continues.
            string backup = config.ConfigFilePath + ".pre-8.1.0.bak";
            if (System.IO.File.Exists(config.ConfigFilePath) && !System.IO.File.Exists(backup))
                try { System.IO.File.Copy(config.ConfigFilePath, backup); }
                catch (Exception exception) { UnityEngine.Debug.LogWarning("[VPO Config] Cannot back up previous settings: " + exception.Message); }
            // Only the Normal preset gets its old defaults replaced; under other presets the
            // revision is still raised to 1, so the replacement never happens later.
            if (AutoProfile.AutoOptimizationManager.SelectedPreset.Value == AutoProfile.OptimizationPreset.Normal)
            {
                ReplaceDefault(CameraFarClipDistance, 3000f, 2000f);
                ReplaceDefault(LodTransitionDistanceMult, 1.25f, 1f);
                ReplaceDefault(FogDistanceMultiplier, 1.5f, 1f);
                ReplaceDefault(FrameBudgetThresholdMs, 28f, 66.6f);
                ReplaceDefault(FrameBudgetThrottledDelta, 0.045f, 0.09f);
                ReplaceDefault(FrameBudgetNormalDelta, 0.07f, 0.12f);
                // The player animation setting is switched off whatever its value was, not only
                // when it matched an old default.
                if (PlayerUnscaledAnimations.Value) PlayerUnscaledAnimations.Value = false;
            }
            revision.Value = 1;
        }

        /// <summary>
        /// The value changes only when it equals the old default exactly; for example, a far clip
        /// of 3000 becomes 2000, while 2999.9 is kept as a user's own choice.
        /// </summary>
        private static void ReplaceDefault(ConfigEntry<float> entry, float previous, float current)
        {
            if (entry.Value.Equals(previous)) entry.Value = current;
        }
    }
}

/*
 * Loads as a BepInEx plugin that binds every optimizer setting, copies the settings into static
 * fields on the optimisation modules, and then switches those modules on. Awake runs a fixed
 * sequence: legacy config cleanup, binding in BindConfig, runtime and conflict-guard setup, engine
 * and process-priority changes, the one-time copy in SyncConfigToModules, creation of persistent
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
    /// The GUID, name and version in this attribute repeat the constants below. ModGUID is both the
    /// Harmony ID and the owner handed to the conflict guard, so a change here has to be mirrored
    /// there.
    /// </summary>
    [BepInPlugin("com.Dalnono.ValheimPerformanceOverhaul_WATER", "Valheim Performance Overhaul by Dalnono", "8.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Used as the Harmony instance ID and as the owner passed to CanSafelyPatch, so the
        /// conflict checks and UnpatchSelf in OnDestroy both key on this exact string.
        /// </summary>
        public const string ModGUID = "com.Dalnono.ValheimPerformanceOverhaul_WATER";
        /// <summary>
        /// ModName and ModVersion appear only in the log lines that Awake writes.
        /// </summary>
        public const string ModName = "Valheim Performance Overhaul by Dalnono";
        public const string ModVersion = "8.0.0";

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
        /// Shortcut that BindConfig uses for every section name, key and description. Arguments
        /// must keep the English, Russian, Ukrainian, Spanish order that LocalizationHelper.T
        /// takes.
        /// </summary>
        public static string T(string english, string russian, string ukrainian, string spanish)
        {
            return LocalizationHelper.T(english, russian, ukrainian, spanish);
        }

        /// <summary>
        /// Order matters here. The ConfigEntry fields are only usable after BindConfig.
        /// SyncConfigToModules must come before the AddComponent calls so the new components start
        /// with the configured statics. The Harmony pass comes last, after every module already has
        /// its settings.
        /// </summary>
        private void Awake()
        {
            // Assigned before anything else, so code reached from the calls below already sees a
            // non-null Instance.
            Instance = this;
            // Created here so that it exists before ModConflictGuard.Initialize receives it and
            // before the patch loop uses it.
            _harmony = new Harmony(ModGUID);

            // Очистка устаревших конфигов
            LegacyConfigCleaner.CleanOldConfigsOnce();

            // Runs before BindConfig, so it receives the ConfigFile before any of this class's
            // entries have been bound.
            AutoOptimizationManager.Initialize(Config);

            // From this point every ConfigEntry field is assigned. A read of .Value earlier in
            // Awake would throw.
            BindConfig();

            // Подключение динамической системы Runtime-конфигурации
            RuntimeConfigDispatcher.Initialize(Config);

            // Инициализация Mod Conflict Guard и совместимости
            ModConflictGuard.Initialize(Config, _harmony);

            // Logged after the config and guard setup, so if one of those calls throws, Awake ends
            // before this line appears.
            Logger.LogInfo($"[{ModName}] v{ModVersion} initializing...");

            // 1. Apply Engine Core Optimizations
            EngineCoreOptimizer.Apply(AsyncUploadBufferMB.Value, AsyncUploadTimeSliceMs.Value);

            // 2. Apply Process Priority
            ProcessPriorityManager.ApplyPriority(ProcessPriority.Value);

            // 3. Configure Menu
            VPOSettingsMenu.ConfigInstance = Config;
            // BindConfig has already run, so the values copied here are the ones loaded from the
            // file, or the defaults where the file had no entry.
            VPOSettingsMenu.MenuHotkey = MenuHotkey.Value;
            VPOSettingsMenu.BatchHotkey = BatchHotkey.Value;

            // 4. Synchronize configuration to global static state
            SyncConfigToModules();

            // 5. Инициализация компонентов
            if (FrameBudgetGuardEnabled.Value)
            {
                // Created only when the guard is enabled at startup. DontDestroyOnLoad keeps this
                // object, and the FrameBudgetGuard on it, alive across scene loads.
                var frameBudgetObj = new GameObject("_VPO_FrameBudgetGuard");
                // AddComponent runs the component's Awake immediately on this active object, which
                // happens after SyncConfigToModules has set the FrameBudgetGuard statics.
                frameBudgetObj.AddComponent<FrameBudgetGuard>();
                UnityEngine.Object.DontDestroyOnLoad(frameBudgetObj);
            }

            // Same pattern as the frame-budget object: one persistent GameObject holding
            // ChunkyManager, created only when the switch is on at load time.
            if (ChunkyEnabled.Value)
            {
                var chunkyObj = new GameObject("_VPO_ChunkyManager");
                chunkyObj.AddComponent<ChunkyManager>();
                UnityEngine.Object.DontDestroyOnLoad(chunkyObj);
            }

            // The remaining modules are started through static initialisers instead of their own
            // GameObjects. Each one starts only if its switch is on when Awake runs.
            if (TerrainMeshCacheEnabled.Value)
            {
                TerrainMeshCache.Initialize();
            }

            if (LODGenerationEnabled.Value)
            {
                // Runs after SyncConfigToModules has copied the LOD qualities and the minimum
                // vertex count.
                LODGenerator.SetupManager();
            }

            if (AiOptimizationEnabled.Value)
            {
                // Runs after SyncConfigToModules has set AIPatches.Enabled and the pathfinding
                // limit.
                AIOptimizerManager.Initialize();
            }

            if (ObjectPoolingEnabled.Value)
            {
                ObjectPoolManager.Initialize();
            }

            // 6. Застосування Harmony патчів з фільтрацією конфліктів
            int patchedCount = 0;
            // patchedCount counts successful Patch calls, and skippedCount counts types the guard
            // rejected. A type whose Patch throws lands in neither, so the two totals can add up
            // to less than the number of patch classes.
            int skippedCount = 0;
            // Scans every type in this plugin's assembly, so a new patch class is picked up
            // without being listed anywhere, as long as ModConflictGuard.IsHarmonyPatchType
            // accepts it.
            var types = Assembly.GetExecutingAssembly().GetTypes();
            foreach (var type in types)
            {
                // Types that are not patch types are passed over without touching either counter.
                if (ModConflictGuard.IsHarmonyPatchType(type))
                {
                    // The guard fills in skipReason, and it is used only in the warning below.
                    if (!ModConflictGuard.CanSafelyPatch(type, ModGUID, out string skipReason))
                    {
                        // Writing the warning is optional, but the skip itself happens whether or
                        // not it is logged.
                        if (ModConflictGuard.LogResolutions)
                            Logger.LogWarning($"[VPO Guard] Пропущен патч {type.Name}: {skipReason}");
                        skippedCount++;
                        // Moves on without creating a class processor, so none of this type's
                        // patches are applied.
                        continue;
                    }

                    // Each class is patched inside its own try block, so a failing patch class is
                    // logged and the loop continues with the rest instead of aborting Awake.
                    try
                    {
                        // CreateClassProcessor builds Harmony's processor for the patch attributes
                        // on this one type. The null-conditional call skips Patch if no processor
                        // comes back.
                        _harmony.CreateClassProcessor(type)?.Patch();
                        // Reached only when Patch returned without throwing.
                        patchedCount++;
                    }
                    catch (Exception ex)
                    {
                        // Only the exception message is logged, not the stack trace.
                        Logger.LogWarning($"[VPO] Ошибка патча {type.Name}: {ex.Message}");
                    }
                }
            }
            // The summary uses the two counters. For example, 40 patch types with 3 rejected and 1
            // throwing log 36 applied and 3 isolated.
            Logger.LogInfo($"[{ModName}] Модули успешно применены: {patchedCount} (Изолировано: {skippedCount})");
        }

        /// <summary>
        /// Runs every frame on the plugin's own object.
        /// </summary>
        private void Update()
        {
            // Ежекадровое обновление сборщика мусора
            if (GcControlEnabled.Value)
            {
                // GcControlEnabled is read live here on every frame, while SyncConfigToModules
                // copied it to GCPatches.Enabled only once. Changing the entry at runtime
                // therefore starts or stops these ticks without updating that copied flag.
                GCPatches.TickGCMode();
            }
        }

        /// <summary>
        /// Binds every setting in section order. Each section name, key and description goes
        /// through T, so the names written to the config file are in whatever language T resolves
        /// to. The same setting bound under another language's key is a separate entry, so a value
        /// saved under one language is not read under the other. BepInEx clamps entries that have
        /// an AcceptableValueRange when they are loaded or set.
        /// </summary>
        private void BindConfig()
        {
            // 1. Engine Core
            string catEngine = T("1. Engine Core", "1. Ядро движка", "1. Ядро рушія", "1. Núcleo del Motor");
            // Defaults to 64 MB with no range, so any integer in the file reaches
            // EngineCoreOptimizer.Apply unchanged.
            AsyncUploadBufferMB = Config.Bind(catEngine,
                T("Async Upload Buffer (MB)", "Размер буфера асинхронной загрузки (МБ)", "Розмір буфера асинхронного завантаження (МБ)", "Búfer de Carga Asíncrona (MB)"),
                64, T("GPU I/O buffer size (MB).", "Размер буфера видеопамяти для текстур и мешей (МБ).", "Розмір буфера відеопам'яті для текстур і мешів (МБ).", "Tamaño del búfer de VRAM para GPU (MB)."));
            // Defaults to 8 ms and also has no range. Both engine values are read only once, in
            // Awake.
            AsyncUploadTimeSliceMs = Config.Bind(catEngine,
                T("Async Upload Time Slice (ms)", "Тайм-срез асинхронной загрузки (мс)", "Тайм-зріз асинхронного завантаження (мс)", "Franja de Tiempo de Carga Asíncrona (ms)"),
                8, T("Max time slice per frame for uploading data to GPU (ms).", "Максимальное время на кадр для заливки ресурсов в видеопамять (мс).", "Максимальний час на кадр для завантаження ресурсів у відеопам'ять (мс).", "Tiempo máximo por fotograma para enviar datos a la GPU (ms)."));
            ProcessPriority = Config.Bind(catEngine,
                T("Process Priority", "Приоритет процесса Valheim.exe", "Пріоритет процесу Valheim.exe", "Prioridad del proceso Valheim.exe"),
                ProcessPriorityMode.High, T("Sets CPU scheduling priority for Valheim.exe.", "Устанавливает приоритет планировщика процессора для Valheim.exe.", "Встановлює пріоритет планувальника процесора для Valheim.exe.", "Establece la prioridad del proceso en la CPU para Valheim.exe."));

            // 2. UI & General
            string catUI = T("2. UI & General", "2. Интерфейс и Общие", "2. Інтерфейс та Загальні", "2. Interfaz y General");
            // The two KeyCode entries default to F6 and F7.
            MenuHotkey = Config.Bind(catUI,
                T("Settings Menu Hotkey", "Горячая клавиша меню настроек", "Гаряча клавіша меню налаштувань", "Tecla de Menú de Ajustes"),
                KeyCode.F6, T("Hotkey to open/close the optimizer settings menu.", "Горячая клавиша для открытия и закрытия меню настроек.", "Гаряча клавіша для відкриття та закриття меню налаштувань.", "Tecla rápida para abrir/cerrar el menú de ajustes."));
            BatchHotkey = Config.Bind(catUI,
                T("Batch Hotkey", "Горячая клавиша батчинга базы", "Гаряча клавіша батчингу бази", "Tecla de Agrupación de Base"),
                KeyCode.F7, T("Hotkey to toggle base batching anchor at current position.", "Горячая клавиша для сохранения точки авто-батчинга базы.", "Гаряча клавіша для збереження точки авто-батчингу бази.", "Tecla rápida para alternar el anclaje de agrupación de base."));
            // Defaults to true and is read once into SceneLoaderPatch.SkipIntro.
            SkipIntro = Config.Bind(catUI,
                T("Skip Intro Logos", "Пропуск заставок", "Пропуск заставок", "Omitir Logotipos"),
                true, T("Skips game launch logos and intros.", "Пропускает вступительные логотипы при запуске игры.", "Пропускає початкові логотипи під час запуску гри.", "Omite los logotipos al iniciar el juego."));

            // 3. Memory & GC
            string catGC = T("3. Memory & GC", "3. Память и Сборщик мусора", "3. Пам'ять та Збирач сміття", "3. Memoria y GC");
            // Besides being copied to GCPatches.Enabled, this switch gates the per-frame
            // TickGCMode call in Update.
            GcControlEnabled = Config.Bind(catGC,
                T("GC Control Enabled", "Контроль сборщика мусора", "Контроль збирача сміття", "Control de GC"),
                true, T("Suspends GC during combat and movement.", "Приостанавливает вызовы сборщика мусора во время боя и активного бега.", "Призупиняє виклики збирача сміття під час бою та бігу.", "Suspende la recolección de basura durante el combate y movimiento."));
            JitWarmupEnabled = Config.Bind(catGC,
                T("JIT Warm-up Enabled", "Прогрев JIT компилятора", "Прогрів JIT компілятора", "Precalentamiento JIT"),
                true, T("Pre-compiles critical combat and GUI methods at startup.", "Компилирует критические методы боя и интерфейса заранее при старте.", "Компілює критичні методи бою та інтерфейсу заздалегідь під час старту.", "Precompila métodos críticos al iniciar para evitar micro-congelaciones."));
            AsyncSaveEnabled = Config.Bind(catGC,
                T("Async World Saving", "Асинхронные сохранения", "Асинхронні збереження", "Guardado Asíncrono de Mundo"),
                true, T("Eliminates main-thread freezes during world saves.", "Устраняет фризы при автосохранениях мира благодаря асинхронной записи.", "Усуває фризи під час автозбережень світу завдяки асинхронному запису.", "Elimina congelaciones durante el guardado del mundo en segundo plano."));

            // 4. Frame Budget & Physics
            string catFrameBudget = T("4. Frame Budget & Physics", "4. Защита фреймрейта и Физика", "4. Захист фреймрейту та Фізика", "4. Presupuesto de Fotogramas");
            // Also decides in Awake whether the FrameBudgetGuard object is created at all.
            FrameBudgetGuardEnabled = Config.Bind(catFrameBudget,
                T("Frame Budget Guard Enabled", "Защита фреймрейта включена", "Захист фреймрейту увімкнено", "Protector de Fotogramas Habilitado"),
                true, T("Limits maximum physics delta time during frame spikes.", "Смягчает провисание физики при резких скачках времени кадра.", "Пом'якшує провисання фізики під час різких стрибків часу кадру.", "Suaviza tirones físicos durante picos de tiempo de fotograma."));
            // Clamped to 16–100 ms: a file value of 150 loads as 100, and 10 loads as 16.
            FrameBudgetThresholdMs = Config.Bind(catFrameBudget,
                T("Freeze Threshold (ms)", "Порог фриза (мс)", "Поріг фризу (мс)", "Umbral de Congelación (ms)"),
                28.0f, new ConfigDescription(T("Frame time threshold to activate budget protection.", "Порог времени кадра для включения защиты.", "Поріг часу кадру для увімкнення захисту.", "Umbral de tiempo para activar protección."), new AcceptableValueRange<float>(16.0f, 100.0f)));
            // The unit is seconds, not milliseconds: the default 0.045 is 45 ms and lies within
            // 0.02–0.1.
            FrameBudgetThrottledDelta = Config.Bind(catFrameBudget,
                T("Throttled MaxDeltaTime", "Защищенный лимит кадра", "Захищений ліміт кадру", "Límite de Fotograma Protegido"),
                0.045f, new ConfigDescription(T("Max physics delta during a spike.", "Максимальный шаг физики во время фриза.", "Максимальний крок фізики під час фризу.", "Paso máximo de física durante congelación."), new AcceptableValueRange<float>(0.02f, 0.1f)));
            // Seconds, default 0.07, clamped to 0.03–0.2.
            FrameBudgetNormalDelta = Config.Bind(catFrameBudget,
                T("Normal MaxDeltaTime", "Обычный лимит кадра", "Звичайний ліміт кадру", "Límite de Fotograma Normal"),
                0.07f, new ConfigDescription(T("Max physics delta during normal frames.", "Максимальный шаг физики в обычном режиме.", "Максимальний крок фізики у звичайному режимі.", "Paso máximo de física en modo normal."), new AcceptableValueRange<float>(0.03f, 0.2f)));
            PlayerUnscaledAnimations = Config.Bind(catFrameBudget,
                T("Player Realtime Animations", "Анимации игрока в реальном времени", "Анімації гравця в реальному часі", "Animaciones del jugador en tiempo real"),
                true, T("Forces player animator to use unscaled real-time.", "Переводит анимации игрока на реальное время.", "Переводить анімації гравця на реальний час.", "Evita la ralentización de animaciones del jugador en caídas de FPS."));

            // 5. Vegetation & Terrain
            string catLOD = T("5. Vegetation & Terrain", "5. Растительность и Ландшафт", "5. Рослинність та Ландшафт", "5. Vegetación y Terreno");
            // Copied to ZoneSystemPlaceVegetationPatch.Enabled. The catLOD variable holds the name
            // of the vegetation and terrain section.
            VegetationSpawnOptimized = Config.Bind(catLOD,
                T("Vegetation Spawn Slicing", "Тайм-слайсинг спавна растительности", "Тайм-слайсинг спавну рослинності", "Distribución de Generación de Flora"),
                true, T("Distributes heavy vegetation generation across multiple frames.", "Распределяет спавн деревьев и кустов по кадрам без зависания игры.", "Розподіляє спавн дерев та кущів по кадрах без зависання гри.", "Distribuye la generación de árboles y plantas en varios fotogramas."));
            TerrainMeshCacheEnabled = Config.Bind(catLOD,
                T("Terrain Mesh Cache", "Кэш мешей ландшафта", "Кеш мешів ландшафту", "Caché de Mallas de Terreno"),
                true, T("Caches heightmap geometry in RAM.", "Кэширует меши карт высот в оперативной памяти.", "Кешує меші карт висот в оперативній пам'яті.", "Almacena en caché mallas de terreno."));
            // Clamped to 8–256 MB with a default of 32, and copied to
            // TerrainMeshCache.MaxMemoryMB.
            TerrainMeshCacheMaxMB = Config.Bind(catLOD,
                T("Terrain Cache Max Memory (MB)", "Макс. память кэша ландшафта (МБ)", "Макс. пам'ять кешу ландшафту (МБ)", "Memoria Máxima de Caché de Terreno (MB)"),
                32, new ConfigDescription(T("Max RAM budget for terrain mesh cache.", "Лимит памяти RAM под кэш мешей карт высот.", "Ліміт пам'яті RAM під кеш мешів карт висот.", "Límite de RAM para el caché de terreno."), new AcceptableValueRange<int>(8, 256)));

            // 6. Graphics & LOD
            string catGraphics = T("6. Graphics & LOD", "6. Графика, Меши и LOD", "6. Графіка, Меші та LOD", "6. Gráficos y LOD");
            // GPU instancing and static batching share the graphics section with the LOD and
            // distance settings.
            GPUInstancingEnabled = Config.Bind(catGraphics,
                T("GPU Instancing Enabled", "GPU Instancing включен", "GPU Instancing увімкнено", "GPU Instancing Habilitado"),
                true, T("Enables native GPU Instancing on static props and decor.", "Включает нативный GPU Instancing на объектах и декоре мира.", "Вмикає нативний GPU Instancing на об'єктах та декорі світу.", "Habilita GPU Instancing nativo en objetos del mundo."));
            StaticBatchingEnabled = Config.Bind(catGraphics,
                T("Static Batching Enabled", "Статическое объединение (Batching)", "Статичне об'єднання (Batching)", "Agrupamiento Estático"),
                true, T("Combines static geometry per sector.", "Объединяет статическую геометрию построек по секторам.", "Об'єднує статичну геометрію споруд по секторах.", "Combina geometría estática por sectores."));
            StaticBatchingAutoRun = Config.Bind(catGraphics,
                T("Static Batching Auto-Run", "Автоматический запуск батчинга", "Автоматичний запуск батчингу", "Ejecución Automática de Agrupamiento"),
                false, T("Automatically batches sectors in background.", "Автоматически сжимает геометрию в фоне.", "Автоматично стискає геометрію у фоні.", "Agrupa sectores automáticamente en segundo plano."));
            // Seconds, clamped to 0.5–10.
            StaticBatchingSettleCooldown = Config.Bind(catGraphics,
                T("Batch Settle Cooldown (s)", "Задержка стабилизации (сек)", "Затримка стабілізації (сек)", "Espera de Estabilización (s)"),
                2.0f, new ConfigDescription(T("Cooldown after object placement before combining.", "Время ожидания после постройки перед объединением.", "Час очікування після будівництва перед об'єднанням.", "Espera tras construir antes de combinar."), new AcceptableValueRange<float>(0.5f, 10.0f)));
            // An integer clamped to 1–5, so the configured limit is never below one sector per
            // frame.
            StaticBatchingMaxPerFrame = Config.Bind(catGraphics,
                T("Max Batches Per Frame", "Макс. секторов за кадр", "Макс. секторів за кадр", "Máximo de Sectores por Fotograma"),
                1, new ConfigDescription(T("Max sectors combined per frame.", "Лимит секторов для объединения за один кадр.", "Ліміт секторів для об'єднання за один кадр.", "Límite de sectores combinados por fotograma."), new AcceptableValueRange<int>(1, 5)));
            // String entry with an empty default and no range, so any text found in the file is
            // passed on.
            SavedBatchPoints = Config.Bind(catGraphics,
                T("Saved Base Anchors", "Сохраненные точки баз", "Збережені точки баз", "Anclajes de Base Guardados"),
                "", T("Stored coordinates for base auto-batching.", "Сохраненные координаты баз для авто-батчинга.", "Збережені координати баз для авто-батчингу.", "Coordenadas guardadas para agrupación automática."));
            LODGenerationEnabled = Config.Bind(catGraphics,
                T("Runtime LOD Generation", "Генерация LOD моделей", "Генерація LOD моделей", "Generación de LODs"),
                true, T("Generates lightweight LOD levels in background.", "Генерирует упрощенные уровни детализации (LOD) для тяжелых объектов.", "Генерує спрощені рівні деталізації (LOD) для важких об'єктів.", "Genera niveles LOD simplificados en segundo plano."));
            // Ratio clamped to 0.1–0.9, default 0.5.
            LOD1Quality = Config.Bind(catGraphics,
                T("LOD1 Quality", "Качество LOD1", "Якість LOD1", "Calidad de LOD1"),
                0.5f, new ConfigDescription(T("Mesh reduction ratio for LOD1.", "Коэффициент качества полигонов для LOD1.", "Коефіцієнт якості полигонов для LOD1.", "Ratio de calidad para LOD1."), new AcceptableValueRange<float>(0.1f, 0.9f)));
            // Ratio clamped to 0.05–0.5, default 0.15.
            LOD2Quality = Config.Bind(catGraphics,
                T("LOD2 Quality", "Качество LOD2", "Якість LOD2", "Calidad de LOD2"),
                0.15f, new ConfigDescription(T("Mesh reduction ratio for LOD2.", "Коэффициент качества полигонов для LOD2.", "Коефіцієнт якості полигонов для LOD2.", "Ratio de calidad para LOD2."), new AcceptableValueRange<float>(0.05f, 0.5f)));
            LODMinVertexCount = Config.Bind(catGraphics,
                T("LOD Min Vertex Count", "Мин. вершин для генерации LOD", "Мін. вершин для генерації LOD", "Vértices Mínimos para LOD"),
                300, new ConfigDescription(T("Minimum vertex count to trigger LOD creation.", "Минимальное количество вершин для создания LOD.", "Мінімальна кількість вершин для створення LOD.", "Mínimo de vértices para generar LOD."), new AcceptableValueRange<int>(150, 5000)));
            // Copied to VanillaCameraCachePatches.Enabled.
            VanillaCameraCacheEnabled = Config.Bind(catGraphics,
                T("Vanilla Camera Caching", "Кэш камеры и плоскостей", "Кеш камери та площин", "Caché de Cámara"),
                true, T("Caches Camera.main and frustum planes once per frame.", "Кэширует камеру и плоскости усечения раз за кадр.", "Кешує камеру та площини раз за кадр.", "Almacena en caché Camera.main y planos frustum por fotograma."));
            // Metres, clamped to 50–2000, default 180, copied to
            // RenderOptimizer.DefaultLayerCullDistance.
            DefaultLayerCullDist = Config.Bind(catGraphics,
                T("Default Layer Cull Distance (m)", "Дальность отрисовки слоя Default (м)", "Дальність промальовування шару Default (м)", "Distancia de Renderizado de Capa Default (m)"),
                180f, new ConfigDescription(T("Max render distance for default environment objects and rocks.", "Максимальная дистанция прорисовки базовых объектов и скал.", "Максимальна дистанція промальовування базових об'єктів та скель.", "Distancia máxima de dibujado de objetos base y rocas."), new AcceptableValueRange<float>(50f, 2000f)));
            // Metres, clamped to 50–1000, default 110, copied to SceneLODOptimizer.FarDistance.
            SceneLODFarDist = Config.Bind(catGraphics,
                T("Scene LOD Far Distance (m)", "Дистанция отключения LOD (м)", "Дистанція вимкнення LOD (м)", "Distancia de Desactivación de LOD (m)"),
                110f, new ConfigDescription(T("Distance after which distant LODGroups are forcefully disabled.", "Дистанция, дальше которой LODGroup принудительно выключаются для экономии кадров.", "Дистанція, далі якої LODGroup примусово вимикаються для економії кадрів.", "Distancia a partir de la cual los LODGroups se desactivan."), new AcceptableValueRange<float>(50f, 1000f)));

            // 7. Textures & Particles
            string catTextures = T("7. Textures & Particles", "7. Текстуры и Частицы", "7. Текстури та Частинки", "7. Texturas y Partículas");
            // Defaults to true, while the static downscale entry below defaults to false.
            MipmapStreamingEnabled = Config.Bind(catTextures,
                T("Texture Mipmap Streaming", "Mipmap Streaming текстур", "Mipmap Streaming текстур", "Mipmap Streaming de Texturas"),
                true, T("Dynamically streams texture mipmaps into VRAM based on distance.", "Динамически загружает мипмапы текстур в видеопамять по дистанции.", "Динамічно завантажує міпмапи текстур у відеопам'ять за відстанню.", "Carga dinámicamente mipmaps de texturas según la distancia a la cámara."));
            // Megabytes, clamped to 0–4096, default 512.
            MipmapStreamingBudgetMB = Config.Bind(catTextures,
                T("Mipmap VRAM Budget (MB)", "Лимит видеопамяти под текстуры (МБ)", "Ліміт відеопам'яті під текстури (МБ)", "Presupuesto de VRAM para Texturas (MB)"),
                512, new ConfigDescription(T("Dedicated VRAM budget for textures.", "Выделенный лимит видеопамяти под текстуры.", "Виділений ліміт відеопам'яті під текстури.", "Presupuesto de VRAM para streaming."), new AcceptableValueRange<int>(0, 4096)));
            // An integer clamped to 0–4, default 2.
            MipmapStreamingMaxLevelReduction = Config.Bind(catTextures,
                T("Mipmap Max Reduction", "Макс. уровень сжатия мипов", "Макс. рівень стиснення міпів", "Nivel Máximo de Reducción"),
                2, new ConfigDescription(T("Maximum mip levels to drop under memory pressure.", "Максимальное число мип-уровней для сжатия при нехватке памяти.", "Максимальна кількість міп-рівнів для стиснення.", "Nivel máximo de reducción de mipmaps."), new AcceptableValueRange<int>(0, 4)));
            TextureOptimizationEnabled = Config.Bind(catTextures,
                T("Static Texture Downscale (Fallback)", "Статичное сжатие текстур (Fallback)", "Статичне стиснення текстур (Fallback)", "Reducción Estática de Texturas"),
                false, T("Downscales all textures globally if Mipmap Streaming is disabled.", "Уменьшает разрешение всех текстур глобально, если Mipmap Streaming выключен.", "Зменшує роздільну здатність текстур глобально, якщо стрімінг вимкнено.", "Reduce la resolución de texturas globalmente si Mipmap Streaming está deshabilitado."));
            // Clamped to 0.1–1.0, default 0.5.
            TextureDownscaleMultiplier = Config.Bind(catTextures,
                T("Downscale Multiplier", "Множитель масштаба текстур", "Множник масштабу текстур", "Multiplicador de Reducción"),
                0.5f, new ConfigDescription(T("Resolution multiplier for static downscale.", "Множитель разрешения для статического режима.", "Множник роздільної здатності для статичного режиму.", "Multiplicador de resolución."), new AcceptableValueRange<float>(0.1f, 1.0f)));
            TorchOptimizerEnabled = Config.Bind(catTextures,
                T("Torch Particle Optimizer", "Оптимизация огня факелов", "Оптимізація вогню смолоскипів", "Optimización de Antorchas"),
                true, T("Reduces particle lifetimes on torches and braziers.", "Укорачивает время жизни частиц факелов для снижения нагрузки на видеокарту.", "Скорочує час життя частинок смолоскипів для зниження навантаження на відеокарту.", "Reduce la duración de partículas en antorchas para ahorrar GPU."));
            // Seconds, clamped to 0.2–2.0, default 0.8, copied to
            // TorchOptimizer.TorchParticleLifetime.
            TorchParticleLifetime = Config.Bind(catTextures,
                T("Torch Particle Lifetime (s)", "Время жизни частиц огня (сек)", "Час життя частинок вогню (сек)", "Duración de Partículas de Antorcha (s)"),
                0.8f, new ConfigDescription(T("Lifetime of flame particles.", "Длительность жизни частиц огня факелов.", "Тривалість життя частинок вогню смолоскипів.", "Tiempo de vida de partículas de antorchas."), new AcceptableValueRange<float>(0.2f, 2.0f)));
            SmokeOptimizationEnabled = Config.Bind(catTextures,
                T("Smoke Aerodynamics Optimization", "Оптимизация физики дыма", "Оптимізація фізики диму", "Optimización de Humo"),
                true, T("Replaces heavy smoke calculations with lightweight aerodynamics.", "Упрощает расчет аэродинамики дыма, убирая просадки FPS у костров.", "Спрощує розрахунок аеродинаміки диму, усуваючи просідання FPS біля багать.", "Optimiza los cálculos de aerodinámica del humo."));
            // Bound in the textures section, though it drives ObjectPoolManager.
            ObjectPoolingEnabled = Config.Bind(catTextures,
                T("Object Pooling (VFX / Arrows)", "Пул объектов (Стрелы / VFX)", "Пул об'єктів (Стріли / VFX)", "Pooling de Objetos"),
                true, T("Recycles hits, sparks, and arrows using fast in-memory pooling.", "Повторно использует частицы ударов, искр и стрел через пул объектов.", "Повторно використовує частинки ударів, іскор та стріл через пул об'єктів.", "Reutiliza proyectiles y efectos VFX mediante un pool en memoria."));

            // 8. Lights
            string catLights = T("8. Lights & Occlusion", "8. Источники света", "8. Джерела світла", "8. Luces y Oclusión");
            // The only entry in the lights section. It is copied to
            // VPOLightCullingManager.Enabled.
            LightCullingEnabled = Config.Bind(catLights,
                T("Light Culling (CullingGroup)", "Куллинг источников света", "Кулінг джерел світла", "Culling de Luces"),
                true, T("Dynamically culls off-screen and distant lights via Unity CullingGroup.", "Отключает источники света вне экрана и на расстоянии через Unity CullingGroup.", "Вимкне джерела світла поза екраном та на відстані через Unity CullingGroup.", "Desactiva luces fuera de pantalla y lejanas mediante CullingGroup."));

            // 9. AI & Creatures
            string catAI = T("9. AI & Creatures", "9. Искусственный интеллект и Мобы", "9. Штучний інтелект та Моби", "9. IA y Criaturas");
            // Decides whether Awake calls AIOptimizerManager.Initialize, and also sets
            // AIPatches.Enabled.
            AiOptimizationEnabled = Config.Bind(catAI,
                T("AI Throttling Enabled", "Замедление далекого ИИ", "Уповільнення далекого ШІ", "Ralentización de IA Lejana"),
                true, T("Throttles update frequencies of distant non-combat AI.", "Снижает частоту обновления логики далеких мобов вне боя для разгрузки процессора.", "Знижує частоту оновлення логіки далеких мобів поза боєм для розвантаження процесора.", "Reduce la frecuencia de actualización de la IA distante fuera de combate."));
            // Clamped to 0.5–8.0, default 2.0.
            PathCacheDistance = Config.Bind(catAI,
                T("Path Cache Distance", "Дистанция кэша путей ИИ", "Дистанція кешу шляхів ШІ", "Distancia de Caché de Rutas"),
                2.0f, new ConfigDescription(T("Distance threshold to reuse calculated AI paths.", "Порог дистанции для повторного использования рассчитанного пути ИИ.", "Поріг дистанції для повторного використання розрахованого шляху ШІ.", "Umbral de distancia para reutilizar rutas de IA calculadas."), new AcceptableValueRange<float>(0.5f, 8.0f)));
            // Clamped to 2–20, default 5.
            MaxPathRequestsPerFrame = Config.Bind(catAI,
                T("Max Pathfinding Per Frame", "Макс. поисков путей за кадр", "Макс. пошуків шляхів за кадр", "Máximo de Búsquedas de Ruta"),
                5, new ConfigDescription(T("Limits concurrent pathfinding searches per frame.", "Лимит одновременных расчетов поиска путей за кадр.", "Ліміт одночасних розрахунків пошуку шляхів за кадр.", "Límite de cálculos de búsqueda de ruta por fotograma."), new AcceptableValueRange<int>(2, 20)));
            CharacterPhysicsLODEnabled = Config.Bind(catAI,
                T("Character Physics LOD", "LOD физики персонажей", "LOD фізики персонажів", "LOD de Física de Personajes"),
                true, T("Throttles FixedUpdate simulation ticks on distant creatures.", "Снижает частоту физических тиков для далеких существ.", "Знижує частоту фізичних тіків для далеких істот.", "Reduce los ticks de física en criaturas lejanas."));
            // Metres, clamped to 10–40, default 20.
            CharacterPhysicsLODNearDist = Config.Bind(catAI,
                T("Physics LOD Near Distance", "Дистанция полной физики (LOD)", "Дистанція повної фізики (LOD)", "Distancia Cercana de Física LOD"),
                20.0f, new ConfigDescription(T("Distance under which creatures receive 100% full physics updates.", "Дистанция, ближе которой существа симулируются с полной частотой.", "Дистанція, ближче якої істоти симулюються з повною частотою.", "Distancia en la que las criaturas reciben el 100% de actualizaciones físicas."), new AcceptableValueRange<float>(10.0f, 40.0f)));
            // Metres, clamped to 30–100, default 50.
            CharacterPhysicsLODFarDist = Config.Bind(catAI,
                T("Physics LOD Far Distance", "Дистанция дальней физики (LOD)", "Дистанція дальньої фізики (LOD)", "Distancia Lejana de Física LOD"),
                50.0f, new ConfigDescription(T("Distance beyond which creatures step physics at 12.5 Hz.", "Дистанция, дальше которой физика мобов рассчитывается в 4 раза реже.", "Дистанція, далі якої фізика мобів розраховується в 4 рази рідше.", "Distancia a partir de la cual la física se calcula a 12.5 Hz."), new AcceptableValueRange<float>(30.0f, 100.0f)));
            TamedIdleEnabled = Config.Bind(catAI,
                T("Tamed Animal Idle Sleep", "Сон прирученных питомцев", "Сон приручених тварин", "Modo Inactivo de Mascotas"),
                true, T("Puts tamed base animals into idle sleep mode.", "Переводит прирученных животных на базе в режим энергосбережения.", "Переводить приручених тварин на базі в режим енергозбереження.", "Pone a las mascotas en reposo, desactivando animaciones y física."));
            // Metres, clamped to 3–30, default 5.
            TamedIdleDistanceFromCombat = Config.Bind(catAI,
                T("Tamed Idle Distance From Combat", "Дистанция сна от боя", "Дистанція сну від бою", "Distancia de Combate para Reposo"),
                5.0f, new ConfigDescription(T("Min distance from combat to allow idle sleep.", "Минимальное расстояние от боя для засыпания питомца.", "Мінімальна відстань від бою для засинання.", "Distancia mínima del combate para suspender."), new AcceptableValueRange<float>(3.0f, 30.0f)));
            // Metres, clamped to 15–60, default 30.
            TamedIdleBaseDetectionRadius = Config.Bind(catAI,
                T("Tamed Base Radius", "Радиус базы для засыпания", "Радіус бази для засинання", "Radio de Base para Reposo"),
                30.0f, new ConfigDescription(T("Radius of base pieces detection.", "Радиус обнаружения построек базы для активации сна.", "Радіус виявлення споруд бази для активації сну.", "Radio de detección de base."), new AcceptableValueRange<float>(15.0f, 60.0f)));
            // Defaults to false, unlike the tamed-idle switch above.
            TamedIdleDisableColliders = Config.Bind(catAI,
                T("Tamed Disable Colliders", "Отключать коллизии спящих питомцев", "Вимикати колізії сплячих тварин", "Desactivar Colisiones de Mascotas"),
                false, T("Disables colliders for sleeping base animals.", "Отключает физические коллизии спящих питомцев.", "Вимикає фізичні колізії сплячих тварин.", "Desactiva colisiones de mascotas suspendidas."));
            // Metres, clamped to 3–20, default 7.
            TamedIdleWakeUpDistance = Config.Bind(catAI,
                T("Tamed Wake Up Distance", "Дистанция пробуждения питомцев", "Дистанція пробудження тварин", "Distancia de Despertar de Mascotas"),
                7.0f, new ConfigDescription(T("Distance at which player wakes up tamed mobs.", "Дистанция, на которой приближение игрока пробуждает питомцев.", "Дистанція, на якій наближення гравця пробуджує тварин.", "Distancia a la que el jugador despierta a la criatura."), new AcceptableValueRange<float>(3.0f, 20.0f)));

            // 10. Network & Chunky
            string catWorld = T("10. Network & World", "10. Сеть и Мир", "10. Мережа та Світ", "10. Red y Mundo");
            // The section name written to the file comes from the T call above, not from the code
            // comment before it.
            ZDOSmartSortingEnabled = Config.Bind(catWorld,
                T("Smart ZDO Sorting", "Умная сортировка сетевых пакетов (ZDO)", "Розумне сортування мережевих пакетів (ZDO)", "Ordenación Inteligente de ZDO"),
                true, T("Prioritizes players, ships, and portals over far-away objects.", "Приоритезирует отправку данных игроков и кораблей перед далекими объектами.", "Пріоритезує відправку даних гравців та кораблів перед далекими об'єктами.", "Prioriza el envío de paquetes de jugadores y barcos."));
            MinimapOptimizationEnabled = Config.Bind(catWorld,
                T("Minimap Pin Optimizer", "Оптимизация меток миникарты", "Оптимізація міток мінікарти", "Optimización de Marcadores de Mapa"),
                true, T("Reduces dynamic map pins update frequency.", "Снижает частоту обновления динамических меток миникарты.", "Знижує частоту оновлення динамічних міток мінікарти.", "Reduce la frecuencia de actualización de marcadores del mapa."));
            ChunkyEnabled = Config.Bind(catWorld,
                T("Chunky Pregenerator Enabled", "Предгенерация зон (Chunky)", "Передгенерація зон (Chunky)", "Pregenerador Chunky Habilitado"),
                true, T("Enables background zone pregeneration around the player.", "Включает фоновую предгенерацию зон вокруг игрока.", "Вмикає фонову передгенерацію зон навколо гравця.", "Habilita la pregeneración de zonas en segundo plano."));
            // Seconds between zones, clamped to 0.1–2.0, default 0.4.
            ChunkyGenDelay = Config.Bind(catWorld,
                T("Chunky Gen Delay (s)", "Задержка генерации зоны (сек)", "Затримка генерації зони (сек)", "Espera de Generación Chunky (s)"),
                0.4f, new ConfigDescription(T("Time to wait between generating zones.", "Время ожидания между генерацией зон.", "Час очікування між генерацією зон.", "Segundos a esperar entre zonas."), new AcceptableValueRange<float>(0.1f, 2.0f)));
            // Clamped to 15–60, default 35.
            ChunkyMinFPS = Config.Bind(catWorld,
                T("Chunky Min FPS", "Минимальный FPS для генерации", "Мінімальний FPS для генерації", "FPS Mínimos para Chunky"),
                35, new ConfigDescription(T("Pauses pregeneration if FPS falls below this threshold.", "Приостанавливает предгенерацию, если FPS падает ниже порога.", "Призупиняє передгенерацію, якщо FPS падає нижче порогу.", "Pausa la pregeneración si caen los FPS por debajo del umbral."), new AcceptableValueRange<int>(15, 60)));
        }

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

        /// <summary>
        /// Unity calls this when the plugin's object is destroyed.
        /// </summary>
        private void OnDestroy()
        {
            // UnpatchSelf removes every patch registered under ModGUID, whichever code made it.
            // The null-conditional call covers the case where Awake never ran.
            _harmony?.UnpatchSelf();
        }
    }
}

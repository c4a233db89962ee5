using System;
using System.Reflection;
using System.Runtime;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ValheimEngineOptimizer.Modules;
using ValheimEngineOptimizer.Modules.AutoProfile;
using ValheimEngineOptimizer.Modules.Cache;

namespace ValheimEngineOptimizer
{
    /// <summary>
    /// BepInEx reads the plugin's identity from this attribute, so the three constants below must
    /// stay compile-time constants.
    /// </summary>
    [BepInPlugin(ModGUID, ModName, ModVersion)]
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// This GUID is also the Harmony instance id (see Awake) and the owner id passed to the
        /// conflict guard. BepInEx names this plugin's config file after it, so changing it orphans
        /// every saved setting and leaves earlier patches under a different Harmony id.
        /// </summary>
        public const string ModGUID = "com.Dalnono.ValheimPerformanceOverhaul_WATER";
        public const string ModName = "Valheim Performance Overhaul by Dalnono";
        public const string ModVersion = "8.3.4";

        /// <summary>
        /// Kept so OnDestroy can tear down the scene optimizer object, which DontDestroyOnLoad
        /// would otherwise keep alive across scene loads.
        /// </summary>
        private GameObject _sceneOptimizers;

        // Configurations (the other entries are declared in Plugin.Settings.cs)
        public static ConfigEntry<float> VegetationSpawnBudgetMs;
        public static ConfigEntry<bool> TerrainMeshLodEnabled;
        public static ConfigEntry<float> CameraFarClipDistance;
        public static ConfigEntry<float> LodTransitionDistanceMult;
        public static ConfigEntry<float> FogDistanceMultiplier;

        /// <summary>
        /// Shorthand for localized description text. The argument order is always English, Russian,
        /// Ukrainian, Spanish, and callers in BindConfig rely on it.
        /// </summary>
        public static string T(string english, string russian, string ukrainian, string spanish)
        {
            return LocalizationHelper.T(english, russian, ukrainian, spanish);
        }

        /// <summary>
        /// Startup order matters here. Legacy cleanup and reads come first, then binding and
        /// migration with autosave off, then one save, and only then the services that read the
        /// settled config.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            _harmony = new Harmony(ModGUID);

            // This runs before any Bind so that stale config content is dealt with before entries
            // are created from it.
            LegacyConfigCleaner.CleanOldConfigsOnce();
            // Legacy values are read before BindConfig creates the new entries, so Migrate below
            // has something to carry over.
            ConfigLocalization.ReadLegacy(Config);

            // Each Bind or migration write would otherwise rewrite the config file. Autosave is
            // turned off for the whole block and restored to whatever the caller had, not forced
            // back to true.
            bool saveWasEnabled = Config.SaveOnConfigSet;
            Config.SaveOnConfigSet = false;

            try
            {
                // BindConfig has not run yet at this point, so every static entry on this class is
                // still null during this call.
                AutoOptimizationManager.Initialize(Config);
                BindConfig();
                // This binds its own entries after the core ones, so its sections come after the
                // numbered sections 1 to 10.
                LargeSceneConfig.Initialize(Config);

                // Migration runs after all Bind calls because it works on entries that must
                // already exist.
                ConfigLocalization.Migrate(Config, null);
                LargeSceneConfig.MigrateDefaults(Config);
            }
            finally
            {
                // Restoring in finally keeps autosave from staying off if a bind or migration
                // throws. The exception still propagates and aborts Awake.
                Config.SaveOnConfigSet = saveWasEnabled;
            }

            // One explicit save writes all the new entries and migrated values at once. It is
            // needed because autosave was off while they were set.
            Config.Save();
            // Runtime dispatch and the conflict guard start only after the file is saved, so they
            // see final, migrated values.
            RuntimeConfigDispatcher.Initialize(Config);
            // Copied before the guard starts, so the isolations it decides are not overwritten.
            SyncConfigToModules();
            // The guard receives the shared Harmony instance. It must be initialised before the
            // patch loop below, which queries it for every patch type.
            ModConflictGuard.Initialize(Config, _harmony);

            Logger.LogInfo($"[Valheim Performance Overhaul by Dalnono] v{ModVersion} initializing...");

            VPOSettingsMenu.ConfigInstance = Config;
            // The hotkeys are copied as values at this point, not as live entries.
            VPOSettingsMenu.MenuHotkey = MenuHotkey.Value;
            VPOSettingsMenu.BatchHotkey = BatchHotkey.Value;

            // Each feature gate below is read once, here. Enabling one later in the config does
            // not create its object until the next start.
            if (FrameBudgetGuardEnabled.Value)
            {
                // Host objects are marked DontDestroyOnLoad so their components survive game scene
                // changes.
                GameObject budgetGo = new GameObject("_VPO_FrameBudgetGuard");
                budgetGo.AddComponent<FrameBudgetGuard>();
                DontDestroyOnLoad(budgetGo);
            }

            if (ChunkyEnabled.Value)
            {
                GameObject chunkyGo = new GameObject("_VPO_ChunkyManager");
                chunkyGo.AddComponent<ChunkyManager>();
                DontDestroyOnLoad(chunkyGo);
            }

            if (TerrainMeshCacheEnabled.Value)
            {
                TerrainMeshCache.Initialize();
            }

            if (LODGenerationEnabled.Value)
            {
                LODGenerator.SetupManager();
            }

            if (AiOptimizationEnabled.Value)
            {
                AIOptimizerManager.Initialize();
            }

            if (ObjectPoolingEnabled.Value)
            {
                ObjectPoolManager.Initialize();
            }

            // This host is always created, even on a headless server, because the diagnostics
            // component below goes on it in every case.
            _sceneOptimizers = new GameObject("_VPO_LargeSceneOptimizers");

            // Batch mode or a Null graphics device means nothing is rendered, as on a dedicated
            // server. Renderer-bound managers are skipped in that case.
            bool isHeadless = Application.isBatchMode || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;

            if (!isHeadless)
            {
                // Only added when rendering is available. Code that looks these components up must
                // tolerate their absence on headless hosts.
                _sceneOptimizers.AddComponent<BaseRendererBatchManager>();
                _sceneOptimizers.AddComponent<SceneGpuBudgetManager>();
                _sceneOptimizers.AddComponent<VPO_WATER.Modules.ENGINE.SceneLODOptimizer>();
            }
            // Added unconditionally, so it must work without a graphics device.
            _sceneOptimizers.AddComponent<LargeSceneDiagnosticManager>();
            DontDestroyOnLoad(_sceneOptimizers);

            // Patch application with strict guards
            int patchedCount = 0;
            // A skipped type counts as isolated. A type whose patching throws counts in neither
            // total.
            int skippedCount = 0;

            // Patch classes are applied one at a time instead of through PatchAll. This lets a
            // single conflicting or failing class be skipped while the rest still load.
            foreach (Type type in Assembly.GetExecutingAssembly().GetTypes())
            {
                if (ModConflictGuard.IsHarmonyPatchType(type))
                {
                    // The guard decides per class whether another loaded add-on already touches
                    // the same targets. The reason string is used only for logging.
                    if (!ModConflictGuard.CanSafelyPatch(type, ModGUID, out string reason))
                    {
                        // The skip is counted even when logging is turned off.
                        if (ModConflictGuard.LogResolutions)
                            Logger.LogWarning($"[VPO Guard] Пропущен патч {type.Name}: {reason}");
                        skippedCount++;
                        continue;
                    }

                    // Any exception from one class is caught so the loop goes on to the remaining
                    // types. Only the message is logged, not the stack.
                    try
                    {
                        _harmony.CreateClassProcessor(type)?.Patch();
                        patchedCount++;
                    }
                    catch (Exception e)
                    {
                        Logger.LogWarning($"[VPO] Ошибка патча {type.Name}: {e.Message}");
                    }
                }
            }

            Logger.LogInfo($"[{ModName}] Модули успешно применены: {patchedCount} (Изолировано: {skippedCount})");
        }

        /// <summary>
        /// Ticked every frame for the plugin's lifetime so the GC mode can follow what is happening
        /// in the game.
        /// </summary>
        private void Update()
        {
            GCPatches.TickGCMode();
        }

        /// <summary>
        /// Every entry's section and key go through ConfigLocalization.Name with English first.
        /// Migrate later relies on these names to map values between languages. Defaults outside an
        /// AcceptableValueRange are not possible here, since each default sits inside its range.
        /// </summary>
        private void BindConfig()
        {
            string s1 = "1. Engine Core";
            AsyncUploadBufferMB = Config.Bind(ConfigLocalization.Name(s1, "1. Ядро движка", "1. Ядро рушія", "1. Núcleo del Motor"), ConfigLocalization.Name("Async Upload Buffer (MB)", "Размер буфера асинхронной загрузки (МБ)", "Розмір буфера асинхронного завантаження (МБ)", "Búfer de Carga Asíncrona (MB)"), 64, T("GPU I/O buffer size (MB).", "Размер буфера видеопамяти для текстур и мешей (МБ).", "Розмір буфера відеопам'яті для текстур і мешів (МБ).", "Tamaño del búfer de VRAM para GPU (MB)."));
            AsyncUploadTimeSliceMs = Config.Bind(ConfigLocalization.Name(s1, "1. Ядро движка", "1. Ядро рушія", "1. Núcleo del Motor"), ConfigLocalization.Name("Async Upload Time Slice (ms)", "Тайм-срез асинхронной загрузки (мс)", "Тайм-зріз асинхронного завантаження (мс)", "Franja de Tiempo de Carga Asíncrona (ms)"), 8, T("Max time slice per frame for uploading data to GPU (ms).", "Максимальное время на кадр для заливки ресурсов в видеопамять (мс).", "Максимальний час на кадр для завантаження ресурсів у відеопам'ять (мс).", "Tiempo máximo por fotograma para enviar datos a la GPU (ms)."));
            ProcessPriority = Config.Bind(ConfigLocalization.Name(s1, "1. Ядро движка", "1. Ядро рушія", "1. Núcleo del Motor"), ConfigLocalization.Name("Process Priority", "Приоритет процесса Valheim.exe", "Пріоритет процесу Valheim.exe", "Prioridad del proceso Valheim.exe"), ProcessPriorityMode.High, T("Sets CPU scheduling priority for Valheim.exe.", "Устанавливает приоритет планировщика процессора для Valheim.exe.", "Встановлює пріоритет планувальника процесора для Valheim.exe.", "Establece la prioridad del proceso en la CPU para Valheim.exe."));

            string s2 = "2. UI & General";
            MenuHotkey = Config.Bind(ConfigLocalization.Name(s2, "2. Интерфейс и Общие", "2. Інтерфейс та Загальні", "2. Interfaz y General"), ConfigLocalization.Name("Settings Menu Hotkey", "Горячая клавиша меню настроек", "Гаряча клавіша меню налаштувань", "Tecla de Menú de Ajustes"), KeyCode.F8, T("Hotkey to open/close the optimizer settings menu.", "Горячая клавиша для открытия и закрытия меню настроек.", "Гаряча клавіша для відкриття та закриття меню налаштувань.", "Tecla rápida para abrir/cerrar el menú de ajustes."));
            BatchHotkey = Config.Bind(ConfigLocalization.Name(s2, "2. Интерфейс и Общие", "2. Інтерфейс та Загальні", "2. Interfaz y General"), ConfigLocalization.Name("Batch Hotkey", "Горячая клавиша батчинга базы", "Гаряча клавіша батчингу бази", "Tecla de Agrupación de Base"), KeyCode.F9, T("Hotkey to toggle base batching anchor at current position.", "Горячая клавиша для сохранения точки авто-батчинга базы.", "Гаряча клавіша для збереження точки авто-батчингу бази.", "Tecla rápida para alternar el anclaje de agrupación de base."));
            SkipIntro = Config.Bind(ConfigLocalization.Name(s2, "2. Интерфейс и Общие", "2. Інтерфейс та Загальні", "2. Interfaz y General"), ConfigLocalization.Name("Skip Intro Logos", "Пропуск заставок", "Пропуск заставок", "Omitir Logotipos"), true, T("Skips game launch logos and intros.", "Пропускает вступительные логотипы при запуске игры.", "Пропускає початкові логотипи під час запуску гри.", "Omite los logotipos al iniciar el juego."));

            string s3 = "3. Memory & GC";
            GcControlEnabled = Config.Bind(ConfigLocalization.Name(s3, "3. Память и Сборщик мусора", "3. Пам'ять та Збирач сміття", "3. Memoria y GC"), ConfigLocalization.Name("GC Control Enabled", "Контроль сборщика мусора", "Контроль збирача сміття", "Control de GC"), true, T("Suspends GC during combat and movement.", "Приостанавливает вызовы сборщика мусора во время боя и активного бега.", "Призупиняє виклики збирача сміття під час бою та бігу.", "Suspende la recolección de basura durante el combate y movimiento."));
            JitWarmupEnabled = Config.Bind(ConfigLocalization.Name(s3, "3. Память и Сборщик мусора", "3. Пам'ять та Збирач сміття", "3. Memoria y GC"), ConfigLocalization.Name("JIT Warm-up Enabled", "Прогрев JIT компилятора", "Прогрів JIT компілятора", "Precalentamiento JIT"), true, T("Pre-compiles critical combat and GUI methods at startup.", "Компилирует критические методы боя и интерфейса заранее при старте.", "Компілює критичні методи бою та інтерфейсу заздалегідь під час старту.", "Precompila métodos críticos al iniciar para evitar micro-congelaciones."));
            AsyncSaveEnabled = Config.Bind(ConfigLocalization.Name(s3, "3. Память и Сборщик мусора", "3. Пам'ять та Збирач сміття", "3. Memoria y GC"), ConfigLocalization.Name("Async World Saving", "Асинхронные сохранения", "Асинхронні збереження", "Guardado Asíncrono de Mundo"), true, T("Eliminates main-thread freezes during world saves.", "Устраняет фризы при автосохранениях мира благодаря асинхронной записи.", "Усуває фризи під час автозбережень світу завдяки асинхронному запису.", "Elimina congelaciones durante el guardado del mundo en segundo plano."));

            string s4 = "4. Frame Budget & Physics";
            FrameBudgetGuardEnabled = Config.Bind(ConfigLocalization.Name(s4, "4. Защита фреймрейта и Физика", "4. Захист фреймрейту та Фізика", "4. Presupuesto de Fotogramas"), ConfigLocalization.Name("Frame Budget Guard Enabled", "Защита фреймрейта включена", "Захист фреймрейту увімкнено", "Protector de Fotogramas Habilitado"), true, T("Limits maximum physics delta time during frame spikes.", "Смягчает провисание физики при резких скачках времени кадра.", "Пом'якшує провисання фізики під час різких стрибків часу кадру.", "Suaviza tirones físicos durante picos de tiempo de fotograma."));
            // The default of 66.6 ms is about 15 fps (1000 / 66.6 ≈ 15). Frames slower than that
            // count as a spike.
            FrameBudgetThresholdMs = Config.Bind(ConfigLocalization.Name(s4, "4. Защита фреймрейта и Физика", "4. Захист фреймрейту та Фізика", "4. Presupuesto de Fotogramas"), ConfigLocalization.Name("Freeze Threshold (ms)", "Порог фриза (мс)", "Поріг фризу (мс)", "Umbral de Congelación (ms)"), 66.6f, new ConfigDescription(T("Frame time threshold to activate budget protection.", "Порог времени кадра для включения защиты.", "Поріг часу кадру для увімкнення захисту.", "Umbral de tiempo para activar protección."), new AcceptableValueRange<float>(16f, 100f)));
            // The two delta ranges overlap (0.02–0.1 and 0.03–0.2), so nothing here enforces that
            // the throttled value stays below the normal one. The defaults are 0.09 and 0.12
            // seconds.
            FrameBudgetThrottledDelta = Config.Bind(ConfigLocalization.Name(s4, "4. Защита фреймрейта и Физика", "4. Захист фреймрейту та Фізика", "4. Presupuesto de Fotogramas"), ConfigLocalization.Name("Throttled MaxDeltaTime", "Защищенный лимит кадра", "Захищений ліміт кадру", "Límite de Fotograma Protegido"), 0.09f, new ConfigDescription(T("Max physics delta during a spike.", "Максимальный шаг физики во время фриза.", "Максимальний крок фізики під час фризу.", "Paso máximo de física durante congelación."), new AcceptableValueRange<float>(0.02f, 0.1f)));
            FrameBudgetNormalDelta = Config.Bind(ConfigLocalization.Name(s4, "4. Защита фреймрейта и Физика", "4. Захист фреймрейту та Фізика", "4. Presupuesto de Fotogramas"), ConfigLocalization.Name("Normal MaxDeltaTime", "Обычный лимит кадра", "Звичайний ліміт кадру", "Límite de Fotograma Normal"), 0.12f, new ConfigDescription(T("Max physics delta during normal frames.", "Максимальный шаг физики в обычном режиме.", "Максимальний крок фізики у звичайному режимі.", "Paso máximo de física en modo normal."), new AcceptableValueRange<float>(0.03f, 0.2f)));
            PlayerUnscaledAnimations = Config.Bind(ConfigLocalization.Name(s4, "4. Защита фреймрейта и Физика", "4. Захист фреймрейту та Фізика", "4. Presupuesto de Fotogramas"), ConfigLocalization.Name("Player Realtime Animations", "Анимации игрока в реальном времени", "Анімації гравця в реальному часі", "Animaciones del jugador en tiempo real"), false, T("Forces player animator to use unscaled real-time.", "Переводит анимации игрока на реальное время.", "Переводить анімації гравця на реальний час.", "Evita la ralentización de animaciones del jugador en caídas de FPS."));

            string s5 = "5. Vegetation & Terrain";
            VegetationSpawnOptimized = Config.Bind(ConfigLocalization.Name(s5, "5. Растительность и Ландшафт", "5. Рослинність та Ландшафт", "5. Vegetación y Terreno"), ConfigLocalization.Name("Vegetation Spawn Slicing", "Тайм-слайсинг спавна растительности", "Тайм-слайсинг спавну рослинності", "Distribución de Generación de Flora"), false, T("Distributes heavy vegetation generation across multiple frames.", "Распределяет спавн деревьев и кустов по кадрам без зависания игры.", "Розподіляє спавн дерев та кущів по кадрах без зависання гри.", "Distribuye la generación de árboles y plantas en varios fotogramas."));
            VegetationSpawnBudgetMs = Config.Bind(ConfigLocalization.Name(s5, "5. Растительность и Ландшафт", "5. Рослинність та Ландшафт", "5. Vegetación y Terreno"), ConfigLocalization.Name("Vegetation Spawn Budget (ms)", "Бюджет спавна растительности (мс)", "Бюджет спавну рослинності (мс)", "Presupuesto de Flora (ms)"), 3.5f, new ConfigDescription(T("Time budget per frame in milliseconds allocated for vegetation placement near player.", "Лимит времени в миллисекундах на кадр для генерации растительности вблизи игрока.", "Ліміт часу в мілісекундах на кадр для генерації рослинності поблизу гравця.", "Tiempo asignado por fotograma en milisegundos para generar vegetación."), new AcceptableValueRange<float>(0.5f, 10f)));
            TerrainMeshCacheEnabled = Config.Bind(ConfigLocalization.Name(s5, "5. Растительность и Ландшафт", "5. Рослинність та Ландшафт", "5. Vegetación y Terreno"), ConfigLocalization.Name("Terrain Mesh Cache", "Кэш мешей ландшафта", "Кеш мешів ландшафту", "Caché de Mallas de Terreno"), true, T("Caches heightmap geometry in RAM.", "Кэширует меши карт высот в оперативной памяти.", "Кешує меші карт висот в оперативній пам'яті.", "Almacena en caché mallas de terreno."));
            TerrainMeshCacheMaxMB = Config.Bind(ConfigLocalization.Name(s5, "5. Растительность и Ландшафт", "5. Рослинність та Ландшафт", "5. Vegetación y Terreno"), ConfigLocalization.Name("Terrain Cache Max Memory (MB)", "Макс. память кэша ландшафта (МБ)", "Макс. пам'ять кешу ландшафту (МБ)", "Memoria Máxima de Caché de Terreno (MB)"), 32, new ConfigDescription(T("Max RAM budget for terrain mesh cache.", "Лимит памяти RAM под кэш мешей карт высот.", "Ліміт пам'яті RAM під кеш мешів карт висот.", "Límite de RAM para el caché de terreno."), new AcceptableValueRange<int>(8, 256)));
            TerrainMeshLodEnabled = Config.Bind(ConfigLocalization.Name(s5, "5. Растительность и Ландшафт", "5. Рослинність та Ландшафт", "5. Vegetación y Terreno"), ConfigLocalization.Name("Distant Terrain LOD Improvements", "Улучшение дальности ландшафта", "Покращення дальності ландшафту", "Mejora de Terreno Distante"), true, T("Enables extended camera horizon and seamless terrain LOD blending.", "Включает увеличенную дальность обзора камеры и плавный переход лодов гор.", "Вмикає збільшену дальність огляду камери та плавний перехід лодів гір.", "Habilita horizonte ampliado de cámara y transición suave de LOD."));
            CameraFarClipDistance = Config.Bind(ConfigLocalization.Name(s5, "5. Растительность и Ландшафт", "5. Рослинність та Ландшафт", "5. Vegetación y Terreno"), ConfigLocalization.Name("Camera Far Clip Distance (m)", "Дальность горизонта камеры (м)", "Дальність горизонту камери (м)", "Distancia del Plano Lejano de Cámara (m)"), 2000f, new ConfigDescription(T("Max draw distance for camera view (vanilla is ~2000m).", "Максимальная дальность прорисовки камеры (в ваниле ~2000м).", "Максимальна дальність промальовування камери (у ванілі ~2000м).", "Distancia máxima de visión de cámara (vanilla ~2000m)."), new AcceptableValueRange<float>(1500f, 5000f)));
            // The multiplier scales the default blend radius. For example, 1.25 × about 180 m
            // gives about 225 m.
            LodTransitionDistanceMult = Config.Bind(ConfigLocalization.Name(s5, "5. Растительность и Ландшафт", "5. Рослинність та Ландшафт", "5. Vegetación y Terreno"), ConfigLocalization.Name("Terrain LOD Blend Distance Multiplier", "Множитель дистанции перехода LOD террейна", "Множник дистанції переходу LOD терену", "Multiplicador de Transición LOD de Terreno"), 1.0f, new ConfigDescription(T("Extends detailed terrain rendering radius before fading into distant low-poly mesh (1.0 = vanilla ~180m, 1.25 = ~225m).", "Отодвигает границу исчезновения детальной земли в дальний лод (1.0 = ванила ~180м, 1.25 = ~225м).", "Відсуває межу зникнення детальної землі в дальній лод (1.0 = ваніла ~180м, 1.25 = ~225м).", "Amplía el radio de terreno detallado antes de pasar a la malla de bajo poligonaje."), new AcceptableValueRange<float>(1.0f, 2.0f)));
            // The description's example is 1.5, which pushes fog back by 50 percent. The range
            // allows up to 15 times.
            FogDistanceMultiplier = Config.Bind(ConfigLocalization.Name(s5, "5. Растительность и Ландшафт", "5. Рослинність та Ландшафт", "5. Vegetación y Terreno"), ConfigLocalization.Name("Fog Distance Multiplier", "Множитель дальности тумана", "Множник дальності туману", "Multiplicador de Distancia de Niebla"), 1.0f, new ConfigDescription(T("Pushes fog back to reveal distant mountains (1.0 = vanilla, 1.5 = 50% clearer horizon).", "Отодвигает туман дальше к горизонту, открывая вид на горы (1.0 = ванила, 1.5 = горизонт на 50% чище).", "Відсуває туман далі до горизонту, відкриваючи вид на гори (1.0 = ваніла, 1.5 = горизонт на 50% чистіший).", "Aleja la niebla para revelar montañas distantes (1.0 = vainilla, 1.5 = horizonte 50% más despejado)."), new AcceptableValueRange<float>(1.0f, 15.0f)));

            string s6 = "6. Graphics & LOD";
            GPUInstancingEnabled = Config.Bind(ConfigLocalization.Name(s6, "6. Графика, Меши и LOD", "6. Графіка, Меші та LOD", "6. Gráficos y LOD"), ConfigLocalization.Name("GPU Instancing Enabled", "GPU Instancing включен", "GPU Instancing увімкнено", "GPU Instancing Habilitado"), true, T("Enables native GPU Instancing on static props and decor.", "Включает нативный GPU Instancing на объектах и декоре мира.", "Вмикає нативний GPU Instancing на об'єктах та декорі світу.", "Habilita GPU Instancing nativo en objetos del mundo."));
            StaticBatchingEnabled = Config.Bind(ConfigLocalization.Name(s6, "6. Графика, Меши и LOD", "6. Графіка, Меші та LOD", "6. Gráficos y LOD"), ConfigLocalization.Name("Static Batching Enabled", "Статическое объединение (Batching)", "Статичне об'єднання (Batching)", "Agrupamiento Estático"), true, T("Combines static geometry per sector.", "Объединяет статическую геометрию построек по секторам.", "Об'єднує статичну геометрію споруд по секторах.", "Combina geometría estática por sectores."));
            StaticBatchingAutoRun = Config.Bind(ConfigLocalization.Name(s6, "6. Графика, Меши и LOD", "6. Графіка, Меші та LOD", "6. Gráficos y LOD"), ConfigLocalization.Name("Static Batching Auto-Run", "Автоматический запуск батчинга", "Автоматичний запуск батчингу", "Ejecución Automática de Agrupamiento"), false, T("Automatically batches sectors in background.", "Автоматически сжимает геометрию в фоне.", "Автоматично стискає геометрію у фоні.", "Agrupa sectores automáticamente en segundo plano."));
            StaticBatchingSettleCooldown = Config.Bind(ConfigLocalization.Name(s6, "6. Графика, Меши и LOD", "6. Графіка, Меші та LOD", "6. Gráficos y LOD"), ConfigLocalization.Name("Batch Settle Cooldown (s)", "Задержка стабилизации (сек)", "Затримка стабілізації (сек)", "Espera de Estabilización (s)"), 2.0f, new ConfigDescription(T("Cooldown after object placement before combining.", "Время ожидания после постройки перед объединением.", "Час очікування після будівництва перед об'єднанням.", "Espera tras construir antes de combinar."), new AcceptableValueRange<float>(0.5f, 10f)));
            // Capped at 1 to 5 so batching work per frame stays bounded.
            StaticBatchingMaxPerFrame = Config.Bind(ConfigLocalization.Name(s6, "6. Графика, Меши и LOD", "6. Графіка, Меші та LOD", "6. Gráficos y LOD"), ConfigLocalization.Name("Max Batches Per Frame", "Макс. секторов за кадр", "Макс. секторів за кадр", "Máximo de Sectores por Fotograma"), 1, new ConfigDescription(T("Max sectors combined per frame.", "Лимит секторов для объединения за один кадр.", "Ліміт секторів для об'єднання за один кадр.", "Límite de sectores combinados por fotograma."), new AcceptableValueRange<int>(1, 5)));
            // Anchors are stored as one string in the config file. It defaults to empty, which
            // means no saved anchors.
            SavedBatchPoints = Config.Bind(ConfigLocalization.Name(s6, "6. Графика, Меши и LOD", "6. Графіка, Меші та LOD", "6. Gráficos y LOD"), ConfigLocalization.Name("Saved Base Anchors", "Сохраненные точки баз", "Збережені точки баз", "Anclajes de Base Guardados"), "", T("Stored coordinates for base auto-batching.", "Сохраненные координаты баз для авто-батчинга.", "Збережені координати баз для авто-батчингу.", "Coordenadas guardadas para agrupación automática."));
            LODGenerationEnabled = Config.Bind(ConfigLocalization.Name(s6, "6. Графика, Меши и LOD", "6. Графіка, Меші та LOD", "6. Gráficos y LOD"), ConfigLocalization.Name("Runtime LOD Generation", "Генерация LOD моделей", "Генерація LOD моделей", "Generación de LODs"), true, T("Generates lightweight LOD levels in background.", "Генерирует упрощенные уровни детализации (LOD) для тяжелых объектов.", "Генерує спрощені рівні деталізації (LOD) для важких об'єктів.", "Genera niveles LOD simplificados en segundo plano."));
            // LOD1 keeps more of the mesh than LOD2 by default (0.5 against 0.15). The ranges
            // overlap, so that order is not enforced.
            LOD1Quality = Config.Bind(ConfigLocalization.Name(s6, "6. Графика, Меши и LOD", "6. Графіка, Меші та LOD", "6. Gráficos y LOD"), ConfigLocalization.Name("LOD1 Quality", "Качество LOD1", "Якість LOD1", "Calidad de LOD1"), 0.5f, new ConfigDescription(T("Mesh reduction ratio for LOD1.", "Коэффициент качества полигонов для LOD1.", "Коефіцієнт якості полигонов для LOD1.", "Ratio de calidad para LOD1."), new AcceptableValueRange<float>(0.1f, 0.9f)));
            LOD2Quality = Config.Bind(ConfigLocalization.Name(s6, "6. Графика, Меши и LOD", "6. Графіка, Меші та LOD", "6. Gráficos y LOD"), ConfigLocalization.Name("LOD2 Quality", "Качество LOD2", "Якість LOD2", "Calidad de LOD2"), 0.15f, new ConfigDescription(T("Mesh reduction ratio for LOD2.", "Коэффициент качества полигонов для LOD2.", "Коефіцієнт якості полигонов для LOD2.", "Ratio de calidad para LOD2."), new AcceptableValueRange<float>(0.05f, 0.5f)));
            // Meshes below this vertex count get no generated LODs. The floor of 150 keeps small
            // props out.
            LODMinVertexCount = Config.Bind(ConfigLocalization.Name(s6, "6. Графика, Меши и LOD", "6. Графіка, Меші та LOD", "6. Gráficos y LOD"), ConfigLocalization.Name("LOD Min Vertex Count", "Мин. вершин для генерации LOD", "Мін. вершин для генерації LOD", "Vértices Mínimos para LOD"), 300, new ConfigDescription(T("Minimum vertex count to trigger LOD creation.", "Минимальное количество вершин для создания LOD.", "Мінімальна кількість вершин для створення LOD.", "Mínimo de vértices para generar LOD."), new AcceptableValueRange<int>(150, 5000)));
            VanillaCameraCacheEnabled = Config.Bind(ConfigLocalization.Name(s6, "6. Графика, Меши и LOD", "6. Графіка, Меші та LOD", "6. Gráficos y LOD"), ConfigLocalization.Name("Vanilla Camera Caching", "Кэш камеры и плоскостей", "Кеш камери та площин", "Caché de Cámara"), true, T("Caches Camera.main and frustum planes once per frame.", "Кэширует камеру и плоскости усечения раз за кадр.", "Кешує камеру та площини раз за кадр.", "Almacena en caché Camera.main y planos frustum por fotograma."));
            DefaultLayerCullDist = Config.Bind(ConfigLocalization.Name(s6, "6. Графика, Меши и LOD", "6. Графіка, Меші та LOD", "6. Gráficos y LOD"), ConfigLocalization.Name("Default Layer Cull Distance (m)", "Дальность отрисовки слоя Default (м)", "Дальність промальовування шару Default (м)", "Distancia de Renderizado de Capa Default (m)"), 180f, new ConfigDescription(T("Max render distance for default environment objects and rocks.", "Максимальная дистанция прорисовки базовых объектов и скал.", "Максимальна дистанція промальовування базових об'єктів та скель.", "Distancia máxima de dibujado de objetos base y rocas."), new AcceptableValueRange<float>(50f, 2000f)));
            SceneLODFarDist = Config.Bind(ConfigLocalization.Name(s6, "6. Графика, Меши и LOD", "6. Графіка, Меші та LOD", "6. Gráficos y LOD"), ConfigLocalization.Name("Scene LOD Far Distance (m)", "Дистанция отключения LOD (м)", "Дистанція вимкнення LOD (м)", "Distancia de Desactivación de LOD (m)"), 110f, new ConfigDescription(T("Distance after which distant LODGroups are forcefully disabled.", "Дистанция, дальше которой LODGroup принудительно выключаются для экономии кадров.", "Дистанція, далі якої LODGroup примусово вимикаються для економії кадрів.", "Distancia a partir de la cual los LODGroups se desactivan."), new AcceptableValueRange<float>(50f, 1000f)));

            string s7 = "7. Textures & Particles";
            MipmapStreamingEnabled = Config.Bind(ConfigLocalization.Name(s7, "7. Текстуры и Частицы", "7. Текстури та Частинки", "7. Texturas y Partículas"), ConfigLocalization.Name("Texture Mipmap Streaming", "Mipmap Streaming текстур", "Mipmap Streaming текстур", "Mipmap Streaming de Texturas"), true, T("Dynamically streams texture mipmaps into VRAM based on distance.", "Динамически загружает мипмапы текстур в видеопамять по дистанции.", "Динамічно завантажує міпмапи текстур у відеопам'ять за відстанню.", "Carga dinámicamente mipmaps de texturas según la distancia a la cámara."));
            // A budget of 0 is accepted by the range.
            MipmapStreamingBudgetMB = Config.Bind(ConfigLocalization.Name(s7, "7. Текстуры и Частицы", "7. Текстури та Частинки", "7. Texturas y Partículas"), ConfigLocalization.Name("Mipmap VRAM Budget (MB)", "Лимит видеопамяти под текстуры (МБ)", "Ліміт відеопам'яті під текстури (МБ)", "Presupuesto de VRAM para Texturas (MB)"), 512, new ConfigDescription(T("Dedicated VRAM budget for textures.", "Выделенный лимит видеопамяти под текстуры.", "Виділений ліміт відеопам'яті під текстури.", "Presupuesto de VRAM para streaming."), new AcceptableValueRange<int>(0, 4096)));
            MipmapStreamingMaxLevelReduction = Config.Bind(ConfigLocalization.Name(s7, "7. Текстуры и Частицы", "7. Текстури та Частинки", "7. Texturas y Partículas"), ConfigLocalization.Name("Mipmap Max Reduction", "Макс. уровень сжатия мипов", "Макс. рівень стиснення міпів", "Nivel Máximo de Reducción"), 2, new ConfigDescription(T("Maximum mip levels to drop under memory pressure.", "Максимальное число мип-уровней для сжатия при нехватке памяти.", "Максимальна кількість міп-рівнів для стиснення.", "Nivel máximo de reducción de mipmaps."), new AcceptableValueRange<int>(0, 4)));
            // This is meant as a fallback. Its description ties it to mipmap streaming being off.
            TextureOptimizationEnabled = Config.Bind(ConfigLocalization.Name(s7, "7. Текстуры и Частицы", "7. Текстури та Частинки", "7. Texturas y Partículas"), ConfigLocalization.Name("Static Texture Downscale (Fallback)", "Статичное сжатие текстур (Fallback)", "Статичне стиснення текстур (Fallback)", "Reducción Estática de Texturas"), false, T("Downscales all textures globally if Mipmap Streaming is disabled.", "Уменьшает разрешение всех текстур глобально, если Mipmap Streaming выключен.", "Зменшує роздільну здатність текстур глобально, якщо стрімінг вимкнено.", "Reduce la resolución de texturas globalmente si Mipmap Streaming está deshabilitado."));
            TextureDownscaleMultiplier = Config.Bind(ConfigLocalization.Name(s7, "7. Текстуры и Частицы", "7. Текстури та Частинки", "7. Texturas y Partículas"), ConfigLocalization.Name("Downscale Multiplier", "Множитель масштаба текстур", "Множник масштабу текстур", "Multiplicador de Reducción"), 0.5f, new ConfigDescription(T("Resolution multiplier for static downscale.", "Множитель разрешения для статического режима.", "Множник роздільної здатності для статичного режиму.", "Multiplicador de resolución."), new AcceptableValueRange<float>(0.1f, 1.0f)));
            TorchOptimizerEnabled = Config.Bind(ConfigLocalization.Name(s7, "7. Текстуры и Частицы", "7. Текстури та Частинки", "7. Texturas y Partículas"), ConfigLocalization.Name("Torch Particle Optimizer", "Оптимизация огня факелов", "Оптимізація вогню смолоскипів", "Optimización de Antorchas"), true, T("Reduces particle lifetimes on torches and braziers.", "Укорачивает время жизни частиц факелов для снижения нагрузки на видеокарту.", "Скорочує час життя частинок смолоскипів для зниження навантаження на відеокарту.", "Reduce la duración de partículas en antorchas para ahorrar GPU."));
            TorchParticleLifetime = Config.Bind(ConfigLocalization.Name(s7, "7. Текстуры и Частицы", "7. Текстури та Частинки", "7. Texturas y Partículas"), ConfigLocalization.Name("Torch Particle Lifetime (s)", "Время жизни частиц огня (сек)", "Час життя частинок вогню (сек)", "Duración de Partículas de Antorcha (s)"), 0.8f, new ConfigDescription(T("Lifetime of flame particles.", "Длительность жизни частиц огня факелов.", "Тривалість життя частинок вогню смолоскипів.", "Tiempo de vida de partículas de antorchas."), new AcceptableValueRange<float>(0.2f, 2f)));
            SmokeOptimizationEnabled = Config.Bind(ConfigLocalization.Name(s7, "7. Текстуры и Частицы", "7. Текстури та Частинки", "7. Texturas y Partículas"), ConfigLocalization.Name("Smoke Aerodynamics Optimization", "Оптимизация физики дыма", "Оптимізація фізики диму", "Optimización de Humo"), true, T("Replaces heavy smoke calculations with lightweight aerodynamics.", "Упрощает расчет аэродинамики дыма, убирая просадки FPS у костров.", "Спрощує розрахунок аеродинаміки диму, усуваючи просідання FPS біля багать.", "Optimiza los cálculos de aerodinámica del humo."));
            ObjectPoolingEnabled = Config.Bind(ConfigLocalization.Name(s7, "7. Текстуры и Частицы", "7. Текстури та Частинки", "7. Texturas y Partículas"), ConfigLocalization.Name("Object Pooling (VFX / Arrows)", "Пул объектов (Стрелы / VFX)", "Пул об'єктів (Стріли / VFX)", "Pooling de Objetos"), true, T("Recycles hits, sparks, and arrows using fast in-memory pooling.", "Повторно использует частицы ударов, искр и стрел через пул объектов.", "Повторно використовує частинки ударів, іскор та стріл через пул об'єктів.", "Reutiliza proyectiles y efectos VFX mediante un pool en memoria."));

            string s8 = "8. Lights & Occlusion";
            LightCullingEnabled = Config.Bind(ConfigLocalization.Name(s8, "8. Источники света", "8. Джерела світла", "8. Luces y Oclusión"), ConfigLocalization.Name("Light Culling (CullingGroup)", "Куллинг источников света", "Кулінг джерел світла", "Culling de Luces"), true, T("Dynamically culls off-screen and distant lights via Unity CullingGroup.", "Отключает источники света вне экрана и на расстоянии через Unity CullingGroup.", "Вимкне джерела світла поза екраном та на відстані через Unity CullingGroup.", "Desactiva luces fuera de pantalla y lejanas mediante CullingGroup."));

            string s9 = "9. AI & Creatures";
            AiOptimizationEnabled = Config.Bind(ConfigLocalization.Name(s9, "9. Искусственный интеллект и Мобы", "9. Штучний інтелект та Моби", "9. IA y Criaturas"), ConfigLocalization.Name("AI Throttling Enabled", "Замедление далекого ИИ", "Уповільнення далекого ШІ", "Ralentización de IA Lejana"), true, T("Throttles update frequencies of distant non-combat AI.", "Снижает частоту обновления логики далеких мобов вне боя для разгрузки процессора.", "Знижує частоту оновлення логіки далеких мобів поза боєм для розвантаження процесора.", "Reduce la frecuencia de actualización de la IA distante fuera de combate."));
            PathCacheDistance = Config.Bind(ConfigLocalization.Name(s9, "9. Искусственный интеллект и Мобы", "9. Штучний інтелект та Моби", "9. IA y Criaturas"), ConfigLocalization.Name("Path Cache Distance", "Дистанция кэша путей ИИ", "Дистанція кешу шляхів ШІ", "Distancia de Caché de Rutas"), 2f, new ConfigDescription(T("Distance threshold to reuse calculated AI paths.", "Порог дистанции для повторного использования рассчитанного пути ИИ.", "Поріг дистанції для повторного використання розрахованого шляху ШІ.", "Umbral de distancia para reutilizar rutas de IA calculadas."), new AcceptableValueRange<float>(0.5f, 8f)));
            MaxPathRequestsPerFrame = Config.Bind(ConfigLocalization.Name(s9, "9. Искусственный интеллект и Мобы", "9. Штучний інтелект та Моби", "9. IA y Criaturas"), ConfigLocalization.Name("Max Pathfinding Per Frame", "Макс. поисков путей за кадр", "Макс. пошуків шляхів за кадр", "Máximo de Búsquedas de Ruta"), 5, new ConfigDescription(T("Limits concurrent pathfinding searches per frame.", "Лимит одновременных расчетов поиска путей за кадр.", "Ліміт одночасних розрахунків пошуку шляхів за кадр.", "Límite de cálculos de búsqueda de ruta por fotograma."), new AcceptableValueRange<int>(2, 20)));
            CharacterPhysicsLODEnabled = Config.Bind(ConfigLocalization.Name(s9, "9. Искусственный интеллект и Мобы", "9. Штучний інтелект та Моби", "9. IA y Criaturas"), ConfigLocalization.Name("Character Physics LOD", "LOD физики персонажей", "LOD фізики персонажів", "LOD de Física de Personajes"), true, T("Throttles FixedUpdate simulation ticks on distant creatures.", "Снижает частоту физических тиков для далеких существ.", "Знижує частоту фізичних тіків для далеких істот.", "Reduce los ticks de física en criaturas lejanas."));
            CharacterPhysicsLODNearDist = Config.Bind(ConfigLocalization.Name(s9, "9. Искусственный интеллект и Мобы", "9. Штучний інтелект та Моби", "9. IA y Criaturas"), ConfigLocalization.Name("Physics LOD Near Distance", "Дистанция полной физики (LOD)", "Дистанція повної фізики (LOD)", "Distancia Cercana de Física LOD"), 20f, new ConfigDescription(T("Distance under which creatures receive 100% full physics updates.", "Дистанция, ближе которой существа симулируются с полной частотой.", "Дистанція, ближче якої істоти симулюються з повною частотою.", "Distancia en la que las criaturas reciben el 100% de actualizaciones físicas."), new AcceptableValueRange<float>(10f, 40f)));
            // The description's 12.5 Hz is the default 50 Hz fixed step divided by 4, which
            // matches the Russian text's "4 times less often".
            CharacterPhysicsLODFarDist = Config.Bind(ConfigLocalization.Name(s9, "9. Искусственный интеллект и Мобы", "9. Штучний інтелект та Моби", "9. IA y Criaturas"), ConfigLocalization.Name("Physics LOD Far Distance", "Дистанция дальней физики (LOD)", "Дистанція дальньої фізики (LOD)", "Distancia Lejana de Física LOD"), 50f, new ConfigDescription(T("Distance beyond which creatures step physics at 12.5 Hz.", "Дистанция, дальше которой физика мобов рассчитывается в 4 раза реже.", "Дистанція, далі якої фізика мобів розраховується в 4 рази рідше.", "Distancia a partir de la cual la física se calcula a 12.5 Hz."), new AcceptableValueRange<float>(30f, 100f)));
            // These tamed-idle settings work together. By default a pet needs to be 5 m from
            // combat and within 30 m of base pieces, and a player within 7 m wakes it.
            TamedIdleEnabled = Config.Bind(ConfigLocalization.Name(s9, "9. Искусственный интеллект и Мобы", "9. Штучний інтелект та Моби", "9. IA y Criaturas"), ConfigLocalization.Name("Tamed Animal Idle Sleep", "Сон прирученных питомцев", "Сон приручених тварин", "Modo Inactivo de Mascotas"), true, T("Puts tamed base animals into idle sleep mode.", "Переводит прирученных животных на базе в режим энергосбережения.", "Переводить приручених тварин на базі в режим енергозбереження.", "Pone a las mascotas en reposo, desactivando animaciones y física."));
            TamedIdleDistanceFromCombat = Config.Bind(ConfigLocalization.Name(s9, "9. Искусственный интеллект и Мобы", "9. Штучний інтелект та Моби", "9. IA y Criaturas"), ConfigLocalization.Name("Tamed Idle Distance From Combat", "Дистанция сна от боя", "Дистанція сну від бою", "Distancia de Combate para Reposo"), 5f, new ConfigDescription(T("Min distance from combat to allow idle sleep.", "Минимальное расстояние от боя для засыпания питомца.", "Мінімальна відстань від бою для засинання.", "Distancia mínima del combate para suspender."), new AcceptableValueRange<float>(3f, 30f)));
            TamedIdleBaseDetectionRadius = Config.Bind(ConfigLocalization.Name(s9, "9. Искусственный интеллект и Мобы", "9. Штучний інтелект та Моби", "9. IA y Criaturas"), ConfigLocalization.Name("Tamed Base Radius", "Радиус базы для засыпания", "Радіус бази для засинання", "Radio de Base para Reposo"), 30f, new ConfigDescription(T("Radius of base pieces detection.", "Радиус обнаружения построек базы для активации сна.", "Радіус виявлення споруд бази для активації сну.", "Radio de detección de base."), new AcceptableValueRange<float>(15f, 60f)));
            TamedIdleDisableColliders = Config.Bind(ConfigLocalization.Name(s9, "9. Искусственный интеллект и Мобы", "9. Штучний інтелект та Моби", "9. IA y Criaturas"), ConfigLocalization.Name("Tamed Disable Colliders", "Отключать коллизии спящих питомцев", "Вимикати колізії сплячих тварин", "Desactivar Colisiones de Mascotas"), false, T("Disables colliders for sleeping base animals.", "Отключает физические коллизии спящих питомцев.", "Вимикає фізичні колізії сплячих тварин.", "Desactiva colisiones de mascotas suspendidas."));
            TamedIdleWakeUpDistance = Config.Bind(ConfigLocalization.Name(s9, "9. Искусственный интеллект и Мобы", "9. Штучний інтелект та Моби", "9. IA y Criaturas"), ConfigLocalization.Name("Tamed Wake Up Distance", "Дистанция пробуждения питомцев", "Дистанція пробудження тварин", "Distancia de Despertar de Mascotas"), 7f, new ConfigDescription(T("Distance at which player wakes up tamed mobs.", "Дистанция, на которой приближение игрока пробуждает питомцев.", "Дистанція, на якій наближення гравця пробуджує тварин.", "Distancia a la que el jugador despierta a la criatura."), new AcceptableValueRange<float>(3f, 20f)));

            string s10 = "10. Network & World";
            ZDOSmartSortingEnabled = Config.Bind(ConfigLocalization.Name(s10, "10. Сеть и Мир", "10. Мережа та Світ", "10. Red y Mundo"), ConfigLocalization.Name("Smart ZDO Sorting", "Умная сортировка сетевых пакетов (ZDO)", "Розумне сортування мережевих пакетів (ZDO)", "Ordenación Inteligente de ZDO"), true, T("Prioritizes players, ships, and portals over far-away objects.", "Приоритезирует отправку данных игроков и кораблей перед далекими объектами.", "Пріоритезує відправку даних гравців та кораблів перед далекими об'єктами.", "Prioriza el envío de paquetes de jugadores y barcos."));
            MinimapOptimizationEnabled = Config.Bind(ConfigLocalization.Name(s10, "10. Сеть и Мир", "10. Мережа та Світ", "10. Red y Mundo"), ConfigLocalization.Name("Minimap Pin Optimizer", "Оптимизация меток миникарты", "Оптимізація міток мінікарти", "Optimización de Marcadores de Mapa"), true, T("Reduces dynamic map pins update frequency.", "Снижает частоту обновления динамических меток миникарты.", "Знижує частоту оновлення динамічних міток мінікарти.", "Reduce la frecuencia de actualización de marcadores del mapa."));
            ChunkyEnabled = Config.Bind(ConfigLocalization.Name(s10, "10. Сеть и Мир", "10. Мережа та Світ", "10. Red y Mundo"), ConfigLocalization.Name("Chunky Pregenerator Enabled", "Предгенерация зон (Chunky)", "Передгенерація зон (Chunky)", "Pregenerador Chunky Habilitado"), true, T("Enables background zone pregeneration around the player.", "Включает фоновую предгенерацию зон вокруг игрока.", "Вмикає фонову передгенерацію зон навколо гравця.", "Habilita la pregeneración de zonas en segundo plano."));
            ChunkyGenDelay = Config.Bind(ConfigLocalization.Name(s10, "10. Сеть и Мир", "10. Мережа та Світ", "10. Red y Mundo"), ConfigLocalization.Name("Chunky Gen Delay (s)", "Задержка генерации зоны (сек)", "Затримка генерації зони (сек)", "Espera de Generación Chunky (s)"), 0.4f, new ConfigDescription(T("Time to wait between generating zones.", "Время ожидания между генерацией зон.", "Час очікування між генерацією зон.", "Segundos a esperar entre zonas."), new AcceptableValueRange<float>(0.1f, 2f)));
            // Pregeneration pauses below this frame rate. Together with ChunkyGenDelay (0.4 s by
            // default), that caps it at about 2.5 zones a second at most.
            ChunkyMinFPS = Config.Bind(ConfigLocalization.Name(s10, "10. Сеть и Мир", "10. Мережа та Світ", "10. Red y Mundo"), ConfigLocalization.Name("Chunky Min FPS", "Минимальный FPS для генерации", "Мінімальний FPS для генерації", "FPS Mínimos para Chunky"), 35, new ConfigDescription(T("Pauses pregeneration if FPS falls below this threshold.", "Приостанавливает предгенерацию, если FPS падает ниже порога.", "Призупиняє передгенерацію, якщо FPS падає нижче порогу.", "Pausa la pregeneración si caen los FPS por debajo del umbral."), new AcceptableValueRange<int>(15, 60)));
        }

        /// <summary>
        /// The host is destroyed explicitly because DontDestroyOnLoad kept it out of normal scene
        /// teardown.
        /// </summary>
        private void OnDestroy()
        {
            if (_sceneOptimizers != null)
            {
                UnityEngine.Object.Destroy(_sceneOptimizers);
            }
            // Removes only patches registered under ModGUID. The null check covers a destroy that
            // happens before Awake created the instance.
            _harmony?.UnpatchAll(ModGUID);
        }
    }
}

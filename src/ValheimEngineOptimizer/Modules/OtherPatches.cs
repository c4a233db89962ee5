/*
 * Reorders the network objects the server is about to send to a peer, and pushes configuration
 * values into the optimizer modules at startup and whenever a setting changes. ZDOOptimizer builds
 * compiled accessors once, in its static constructor, for private members of the game's nested
 * peer type. Its Harmony prefix uses them to score each object by horizontal distance, by time
 * since the last sync for that peer and by prefab, then sorts with the game's own comparison
 * method. RuntimeConfigDispatcher needs Initialize with the config file, which subscribes to
 * SettingChanged once and pushes every value through SyncAll. After that, each changed entry is
 * routed to one branch of an if/else chain. The dispatcher writes ZDOOptimizer.Enabled, which the
 * prefix reads on every call.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using VPO_WATER.Modules.ENGINE;
using ValheimEngineOptimizer.Modules.Cache;

namespace ValheimEngineOptimizer.Modules;

/// <summary>
/// Гибридная умная сортировка сетевых объектов ZDO (Intelligent Priority Sync).
/// Использует LINQ Compiled Lambda Expressions + Delegate.CreateDelegate для обхода рефлексии при сортировке.
/// </summary>
[HarmonyPatch]
public static class ZDOOptimizer
{
    /// <summary>
    /// Read at the start of every prefix call, so changing it takes effect on the next sort; the
    /// dispatcher sets it through Allowed, so a suppressed key keeps it false.
    /// </summary>
    public static bool Enabled = true;
    /// <summary>
    /// Hashed once and compared with each object's GetPrefab() in the prefix; it is checked before
    /// the high-priority set, so a player gets only the larger bonus.
    /// </summary>
    private static readonly int _playerPrefabHash = "Player".GetStableHashCode();
    /// <summary>
    /// Stable hashes of the prefab names that receive the smaller priority bonus; membership is a
    /// hash lookup per object during each sort.
    /// </summary>
    private static readonly HashSet<int> _highPriorityPrefabs = new HashSet<int>
    {
        "Karve".GetStableHashCode(),
        "VikingShip".GetStableHashCode(),
        "Raft".GetStableHashCode(),
        "VikingShip_Ashlands".GetStableHashCode(),
        "portal_wood".GetStableHashCode(),
        "portal_stone".GetStableHashCode()
    };

    // Получаем время синхронизации ZDO у пира без использования Reflection GetValue
    private delegate bool TryGetSyncTimeDelegate(object peer, ZDOID zdoid, out float syncTime);
    /// <summary>
    /// Null until the static constructor compiles it; it returns whether the peer has a record for
    /// the id and writes that record's m_syncTime, or 0 when there is none.
    /// </summary>
    private static readonly TryGetSyncTimeDelegate _tryGetSyncTime;

    // Извлечение ZNetPeer из ZDOMan.ZDOPeer типизированным путем без GetValue()
    private static readonly Func<object, ZNetPeer> _getNetPeer;

    // Рефлексия статических полей компаратора
    private static readonly FieldInfo _compareReceiverField;
    /// <summary>
    /// Bound directly to the game's static ServerSendCompare, so List.Sort calls it without
    /// reflection for each comparison.
    /// </summary>
    private static readonly Comparison<ZDO> _serverSendCompareDelegate;

    /// <summary>
    /// True only when all four accessors were built; if it is false, the prefix always defers to
    /// the game's method.
    /// </summary>
    private static readonly bool _delegatesReady;

    /// <summary>
    /// Runs once, before the first use of the class; any failure leaves _delegatesReady false
    /// rather than throwing a type initialization error into the patch.
    /// </summary>
    static ZDOOptimizer()
    {
        try
        {
            // If the nested type is not found, the early return leaves every accessor null and
            // _delegatesReady at its default false.
            Type peerType = AccessTools.Inner(typeof(ZDOMan), "ZDOPeer");
            if (peerType == null) return;

            // 1. Компоновка типизированного геттера ZNetPeer m_peer поля из ZDOPeer
            FieldInfo peerField = AccessTools.Field(peerType, "m_peer");
            if (peerField != null)
            {
                ParameterExpression pParam = Expression.Parameter(typeof(object), "peer");
                MemberExpression peerAccess = Expression.Field(Expression.Convert(pParam, peerType), peerField);
                // Compiled to a Func that casts the object to the peer type and reads m_peer;
                // passing a value of another type throws an InvalidCastException.
                _getNetPeer = Expression.Lambda<Func<object, ZNetPeer>>(peerAccess, pParam).Compile();
            }

            // 2. Компоновка LINQ лямбды для TryGetSyncTime вместо GetValue рефлексии
            FieldInfo zdosField = AccessTools.Field(peerType, "m_zdos");
            if (zdosField != null)
            {
                Type dictType = zdosField.FieldType;
                // Index 1 is the dictionary's value type; if the field type has fewer than two
                // generic arguments this throws, and the catch below turns the optimizer off.
                Type valueType = dictType.GetGenericArguments()[1];
                FieldInfo syncTimeField = AccessTools.Field(valueType, "m_syncTime");
                // Скомпилированный Dictionary.TryGetValue(ZDOID, out T) на закрытом generic словаре
                MethodInfo tryGetMethod = dictType.GetMethod("TryGetValue", new Type[] { typeof(ZDOID), valueType.MakeByRefType() });

                // Both the value type's m_syncTime field and the exact TryGetValue(ZDOID, out T)
                // overload must exist, otherwise _tryGetSyncTime stays null.
                if (syncTimeField != null && tryGetMethod != null)
                {
                    ParameterExpression peerP = Expression.Parameter(typeof(object), "peer");
                    ParameterExpression zdoidP = Expression.Parameter(typeof(ZDOID), "zdoid");
                    // A by-ref float parameter, so the compiled lambda matches the out parameter
                    // of TryGetSyncTimeDelegate.
                    ParameterExpression stOut = Expression.Parameter(typeof(float).MakeByRefType(), "syncTime");

                    MemberExpression zdosAccess = Expression.Field(Expression.Convert(peerP, peerType), zdosField);
                    // Block-scoped local that receives the dictionary value from TryGetValue's out
                    // argument.
                    ParameterExpression infoLocal = Expression.Variable(valueType, "info");

                    MethodCallExpression callTryGet = Expression.Call(zdosAccess, tryGetMethod, zdoidP, infoLocal);
                    BinaryExpression assignTimeOnSuccess = Expression.Assign(stOut, Expression.Field(infoLocal, syncTimeField));
                    BinaryExpression assignZeroOnFail = Expression.Assign(stOut, Expression.Constant(0f));

                    ConditionalExpression body = Expression.IfThenElse(callTryGet, assignTimeOnSuccess, assignZeroOnFail);
                    // The block declares infoLocal, runs the IfThenElse, then evaluates callTryGet
                    // again as its last expression; that bool becomes the delegate's return value,
                    // and syncTime holds the stored time, or 0 for a missing key.
                    _tryGetSyncTime = Expression.Lambda<TryGetSyncTimeDelegate>(Expression.Block(new[] { infoLocal }, body, callTryGet), peerP, zdoidP, stOut).Compile();
                }
            }

            // 3. Привязка статического поля s_compareReceiver и методов ServerSendCompare
            _compareReceiverField = AccessTools.Field(typeof(ZDOMan), "s_compareReceiver");
            MethodInfo compMethod = AccessTools.Method(typeof(ZDOMan), "ServerSendCompare");
            if (compMethod != null)
            {
                // CreateDelegate throws if the method is not static or does not match (ZDO, ZDO)
                // returning int; the catch then leaves the optimizer off.
                _serverSendCompareDelegate = (Comparison<ZDO>)Delegate.CreateDelegate(typeof(Comparison<ZDO>), compMethod);
            }

            // All four checks are needed because the prefix dereferences each of these members
            // without further null checks.
            _delegatesReady = _getNetPeer != null && _tryGetSyncTime != null && _compareReceiverField != null && _serverSendCompareDelegate != null;
        }
        catch (Exception ex)
        {
            // Accessors assigned before the exception stay set, but with this flag false the
            // prefix never calls them.
            _delegatesReady = false;
            UnityEngine.Debug.LogError($"[ZDOOptimizer] Initialization error: {ex.Message}");
        }
    }

    /// <summary>
    /// Runs before ZDOMan.ServerSortSendZDOS; returning true lets the game's method run, false
    /// replaces it. Harmony binds objects, refPos and peer by parameter name, and peer is typed
    /// object so the nested peer type, reached only through reflection here, need not be named.
    /// </summary>
    [HarmonyPatch(typeof(ZDOMan), "ServerSortSendZDOS")]
    [HarmonyPriority(Priority.High)]
    [HarmonyPrefix]
    private static bool ServerSortSendZDOS_Prefix(ZDOMan __instance, List<ZDO> objects, Vector3 refPos, object peer)
    {
        // With the optimizer off or its accessors missing, the game's own sort runs unchanged.
        if (!Enabled || !_delegatesReady) return true;
        if (peer == null || objects == null) return true;

        // A peer record without an m_peer value cannot supply the receiver uid needed below, so
        // the game's method handles it instead.
        ZNetPeer netPeer = _getNetPeer(peer);
        if (netPeer == null) return true;

        // Read once so that every object in this pass is measured against the same time.
        float now = Time.time;
        int count = objects.Count;

        for (int i = 0; i < count; i++)
        {
            ZDO zdo = objects[i];
            if (zdo == null) continue;

            // 1. Дистанция
            Vector3 pos = zdo.GetPosition();
            float dx = pos.x - refPos.x;
            float dz = pos.z - refPos.z;
            // Squared distance on the XZ plane only, so height is ignored; squaring avoids a
            // square root per object.
            float distSq = (dx * dx) + (dz * dz);

            // 2. Время отправки
            float elapsed = 100f;
            // With no record for this peer, elapsed stays at 100, the clamp's maximum, so objects
            // never sent to this peer get the full staleness bonus.
            if (_tryGetSyncTime(peer, zdo.m_uid, out float syncTime))
            {
                // The clamp bounds the bonus: a sync 250 s ago counts as 100, and a sync time
                // later than now counts as 0.
                elapsed = Mathf.Clamp(now - syncTime, 0f, 100f);
            }

            // Each second since the last sync offsets 150 square units. Example: an object 30 m
            // away (distSq 900) synced 2 s ago scores 900 - 300 = 600, while the same object never
            // sent scores 900 - 15000 = -14100. The maximum bonus of 15000 equals the distSq of an
            // object about 122 m away.
            float combinedValue = distSq - (elapsed * 150f);

            // 3. Приоритет префаба
            int prefab = zdo.GetPrefab();
            if (prefab == _playerPrefabHash)
            {
                // 100000 equals the distSq of an object about 316 m away, so a player scores below
                // an unprioritized object with the same distance and staleness by that margin.
                combinedValue -= 100000f;
            }
            else if (_highPriorityPrefabs.Contains(prefab))
            {
                // 50000 is the distSq of about 224 m, half the player offset, so players still
                // score below ships and portals at the same distance and staleness.
                combinedValue -= 50000f;
            }

            // The score goes into the object's own m_tempSortValue; null entries get no score and
            // remain in the list.
            zdo.m_tempSortValue = combinedValue;
        }

        // SetValue with a null target writes the static field, boxing the uid; it is written for
        // this peer right before Sort because the field is shared between calls.
        _compareReceiverField.SetValue(null, netPeer.m_uid);
        // Sorts in place with the game's comparison, so the caller sees the reordered list.
        objects.Sort(_serverSendCompareDelegate);

        // Returning false skips ServerSortSendZDOS, so the list is not sorted a second time.
        return false; // Блокируем ванильную сортировку
    }
}

/// <summary>
/// Центральный маршрутизатор настроек. Принимает события изменения значений
/// настроек в реальном времени и мгновенно внедряет их в код без перезагрузки.
/// </summary>
public static class RuntimeConfigDispatcher
{
    /// <summary>
    /// Holds the file passed to the last Initialize call that had a non-null config.
    /// </summary>
    private static BepInEx.Configuration.ConfigFile _configFile;
    /// <summary>
    /// Guards against adding OnSettingChanged twice when Initialize runs more than once; only the
    /// first non-null config gets the handler.
    /// </summary>
    private static bool _isSubscribed = false;

    /// <summary>
    /// Подписывает диспетчер горячих обновлений на конфигурацию и выполняет полную первичную синхронизацию.
    /// </summary>
    public static void Initialize(BepInEx.Configuration.ConfigFile config)
    {
        // A null config changes nothing: no subscription and no sync.
        if (config == null) return;
        _configFile = config;

        if (!_isSubscribed)
        {
            _configFile.SettingChanged += OnSettingChanged;
            _isSubscribed = true;
        }

        // Runs on every Initialize call, so a repeat call pushes all values again.
        SyncAll();
    }

    private static void OnSettingChanged(object sender, BepInEx.Configuration.SettingChangedEventArgs e)
    {
        // Covers both null event args and an event without a changed entry.
        if (e?.ChangedSetting == null) return;

        try
        {
            DispatchSettingChange(e.ChangedSetting);
        }
        catch (Exception ex)
        {
            // The exception is logged with the setting key and not rethrown, so it does not
            // propagate out of the SettingChanged event.
            UnityEngine.Debug.LogError($"[VPO Dispatcher] Ошибка горячего применения настройки '{e.ChangedSetting.Definition.Key}': {ex.Message}");
        }
    }

    /// <summary>
    /// Pushes every value in one pass. Unlike DispatchSettingChange, it mostly assigns fields and
    /// calls a few apply methods, without the per-branch actions such as ClearAll, ResetToDefaults,
    /// ScanSceneLights or ProcessPrefabs.
    /// </summary>
    public static void SyncAll()
    {
        SyncEngineAndPriority();
        SyncMemoryAndGC();
        SyncFrameBudget();
        SyncTerrainAndVegetation();
        SyncGraphicsAndLOD();
        SyncTexturesAndParticles();
        SyncLights();
        SyncAIAndCreatures();
        SyncNetworkAndWorld();
        SyncUI();
    }

    /// <summary>
    /// A switch whose key the compatibility guard suppressed stays as the guard set it (off),
    /// whatever the config holds.
    /// </summary>
    private static bool Allowed(BepInEx.Configuration.ConfigEntry<bool> entry)
    {
        // Example: a config value of true with its key suppressed gives false; a value of false
        // gives false whatever the guard says.
        return entry.Value && !ModConflictGuard.IsConfigSuppressed(entry.Definition.Key);
    }

    /// <summary>
    /// Routes the preset and LOD entries by reference and the rest by substrings of the key,
    /// English or localized. The first matching branch wins, so a key that matches several
    /// substrings reaches only the earliest one, and a key that matches none changes nothing.
    /// </summary>
    private static void DispatchSettingChange(BepInEx.Configuration.ConfigEntryBase setting)
    {
        // 1. ПРОВЕРКА ВЫБОРА ПРЕСЕТА (Переключается 1-м делом)
        if (setting == AutoProfile.AutoOptimizationManager.SelectedPreset)
        {
            // The preset entry is handled here and the method returns, so it never reaches the
            // key-based routing below.
            AutoProfile.AutoOptimizationManager.ApplyPreset(
                AutoProfile.AutoOptimizationManager.SelectedPreset.Value, 
                saveAsync: true
            );
            return;
        }

        string key = setting.Definition.Key;

        // 2. РОУТИНГ ОБНОВЛЕНИЙ НА ЛЕТУ
        if (key.Contains("Async Upload") || key.Contains("асинхронной загрузки"))
        {
            // Either async upload key lands here, so both values are reapplied together.
            EngineCoreOptimizer.Apply(Plugin.AsyncUploadBufferMB.Value, Plugin.AsyncUploadTimeSliceMs.Value);
        }
        else if (key.Contains("Process Priority") || key.Contains("Приоритет процесса"))
        {
            ProcessPriorityManager.ApplyPriority(Plugin.ProcessPriority.Value);
        }
        else if (key.Contains("Settings Menu Hotkey") || key.Contains("Горячая клавиша меню"))
        {
            VPOSettingsMenu.MenuHotkey = Plugin.MenuHotkey.Value;
        }
        else if (key.Contains("Batch Hotkey") || key.Contains("батчинга базы"))
        {
            VPOSettingsMenu.BatchHotkey = Plugin.BatchHotkey.Value;
        }
        else if (key.Contains("Skip Intro") || key.Contains("Пропуск заставок"))
        {
            SceneLoaderPatch.SkipIntro = Plugin.SkipIntro.Value;
        }
        else if (key.Contains("GC Control") || key.Contains("сборщика мусора"))
        {
            GCPatches.Enabled = Plugin.GcControlEnabled.Value;
        }
        else if (key.Contains("JIT") || key.Contains("JIT компилятора"))
        {
            JitPatches.Enabled = Plugin.JitWarmupEnabled.Value;
        }
        else if (key.Contains("Async World Saving") || key.Contains("Асинхронные сохранения"))
        {
            AsyncSavePatches.Enabled = Allowed(Plugin.AsyncSaveEnabled);
        }
        else if (key.Contains("Frame Budget Guard") || key.Contains("Защита фреймрейта"))
        {
            // When the guard is turned off, the guard instance and the local player's animator are
            // reset; each is null-checked because either may not exist yet.
            FrameBudgetGuard.Enabled = Plugin.FrameBudgetGuardEnabled.Value;
            if (!FrameBudgetGuard.Enabled)
            {
                if (FrameBudgetGuard.Instance != null) FrameBudgetGuard.Instance.ResetToDefaults();
                if (Player.m_localPlayer != null) PlayerAnimationGuardPatches.ResetPlayerAnimator(Player.m_localPlayer);
            }
        }
        else if (key.Contains("Freeze Threshold") || key.Contains("Порог фриза"))
        {
            FrameBudgetGuard.ThresholdMs = Plugin.FrameBudgetThresholdMs.Value;
        }
        else if (key.Contains("Throttled MaxDeltaTime") || key.Contains("Защищенный лимит"))
        {
            FrameBudgetGuard.ThrottledDelta = Plugin.FrameBudgetThrottledDelta.Value;
        }
        else if (key.Contains("Normal MaxDeltaTime") || key.Contains("Обычный лимит"))
        {
            FrameBudgetGuard.NormalDelta = Plugin.FrameBudgetNormalDelta.Value;
        }
        else if (key.Contains("Player Realtime Animations") || key.Contains("Анимации игрока"))
        {
            FrameBudgetGuard.PlayerUnscaledAnimations = Plugin.PlayerUnscaledAnimations.Value;
            if (Player.m_localPlayer != null)
            {
                // Switches the local player's animator either back to the vanilla mode or into the
                // guard's mode, following the new flag.
                if (!FrameBudgetGuard.PlayerUnscaledAnimations) PlayerAnimationGuardPatches.RestoreVanillaAnimatorMode(Player.m_localPlayer);
                else PlayerAnimationGuardPatches.ApplyAnimatorMode(Player.m_localPlayer);
            }
        }
        else if (key.Contains("Vegetation Spawn Budget") || key.Contains("Бюджет спавна"))
        {
            // Must stay ahead of the plain "Vegetation Spawn" branch, because a budget key
            // contains that text too; with the order swapped, budget changes would only toggle
            // Enabled.
            ZoneSystemPlaceVegetationPatch.MaxBudgetMs = Plugin.VegetationSpawnBudgetMs.Value;
        }
        else if (key.Contains("Vegetation Spawn") || key.Contains("спавна растительности"))
        {
            ZoneSystemPlaceVegetationPatch.Enabled = Allowed(Plugin.VegetationSpawnOptimized);
        }
        else if (key.Contains("Terrain Mesh Cache") || key.Contains("Кэш мешей ландшафта"))
        {
            TerrainMeshCache.Enabled = Plugin.TerrainMeshCacheEnabled.Value;
            // Initialize sets the cache up once; later calls return at once.
            if (TerrainMeshCache.Enabled) TerrainMeshCache.Initialize();
        }
        else if (key.Contains("Distant Terrain") || key.Contains("дальности ландшафта"))
        {
            TerrainMeshManager.Enabled = Allowed(Plugin.TerrainMeshLodEnabled);
            if (TerrainMeshManager.Enabled)
            {
                // Camera settings and LOD refresh apply only when enabled; turning it off just
                // clears the flag.
                TerrainMeshManager.ApplyCameraSettings(Camera.main);
                TerrainMeshManager.RefreshTerrainLODSettings();
            }
        }
        else if (key.Contains("Camera Far Clip") || key.Contains("горизонта камеры"))
        {
            TerrainMeshManager.CameraFarClip = Plugin.CameraFarClipDistance.Value;
            TerrainMeshManager.ApplyCameraSettings(Camera.main);
        }
        else if (key.Contains("Terrain LOD Blend") || key.Contains("перехода LOD"))
        {
            TerrainMeshManager.LodTransitionMultiplier = Plugin.LodTransitionDistanceMult.Value;
            TerrainMeshManager.RefreshTerrainLODSettings();
        }
        else if (key.Contains("Fog Distance Multiplier") || key.Contains("дальности тумана") || key.Contains("дальності туману"))
        {
            TerrainMeshManager.FogDistanceMultiplier = Plugin.FogDistanceMultiplier.Value;
        }
        else if (key.Contains("GPU Instancing") || key.Contains("GPU Instancing включен"))
        {
            GPUInstancingManager.Enabled = Plugin.GPUInstancingEnabled.Value;
            if (GPUInstancingManager.Enabled && ZNetScene.instance != null)
            {
                // The current prefab list is processed at once only when the feature is on and a
                // scene exists; otherwise only the flag changes.
                GPUInstancingManager.ProcessPrefabs(ZNetScene.instance.m_prefabs);
            }
        }
        else if (key.Contains("Static Batching") || key.Contains("Статическое объединение") || key.Contains("Batch Settle") || key.Contains("Max Batches") || key.Contains("Base Anchors"))
        {
            // Any of the five batching keys rereads all five values; turning batching off also
            // clears existing batches through the live instance.
            StaticBatchingManager.Enabled = Allowed(Plugin.StaticBatchingEnabled);
            StaticBatchingManager.AutoRun = Plugin.StaticBatchingAutoRun.Value;
            StaticBatchingManager.SettleCooldown = Plugin.StaticBatchingSettleCooldown.Value;
            StaticBatchingManager.MaxPerFrame = Plugin.StaticBatchingMaxPerFrame.Value;
            StaticBatchingManager.SavedBatchPoints = Plugin.SavedBatchPoints.Value;
            if (!StaticBatchingManager.Enabled && StaticBatchingManager.Instance != null)
            {
                StaticBatchingManager.Instance.ClearAll();
            }
        }
        else if (setting == Plugin.LODGenerationEnabled || setting == Plugin.LOD1Quality || setting == Plugin.LOD2Quality || setting == Plugin.LODMinVertexCount)
        {
            // Matched by entry reference rather than key text, and each of the four entries
            // refreshes all four LOD values.
            LODGenerator.Enabled = Plugin.LODGenerationEnabled.Value;
            LODGenerator.LOD1Quality = Plugin.LOD1Quality.Value;
            LODGenerator.LOD2Quality = Plugin.LOD2Quality.Value;
            LODGenerator.MinVertexCount = Plugin.LODMinVertexCount.Value;
        }
        else if (key.Contains("Vanilla Camera Caching") || key.Contains("Кэш камеры"))
        {
            VanillaCameraCachePatches.Enabled = Plugin.VanillaCameraCacheEnabled.Value;
            // Turning the cache off also invalidates the cached camera data.
            if (!VanillaCameraCachePatches.Enabled) VPOCameraCache.Invalidate();
        }
        else if (key.Contains("Mipmap") || key.Contains("Texture") || key.Contains("текстур") || key.Contains("Downscale"))
        {
            TextureOptimizer.MipmapStreamingEnabled = Plugin.MipmapStreamingEnabled.Value;
            TextureOptimizer.MipmapStreamingBudgetMB = Plugin.MipmapStreamingBudgetMB.Value;
            TextureOptimizer.MipmapStreamingMaxLevelReduction = Plugin.MipmapStreamingMaxLevelReduction.Value;
            TextureOptimizer.TextureOptimizationEnabled = Plugin.TextureOptimizationEnabled.Value;
            TextureOptimizer.TextureDownscaleMultiplier = Plugin.TextureDownscaleMultiplier.Value;
            // Any key containing "Mipmap", "Texture", "текстур" or "Downscale" rereads all five
            // texture values and reapplies quality.
            TextureOptimizer.ApplyTextureQuality();
        }
        else if (key.Contains("Torch") || key.Contains("факелов"))
        {
            TorchOptimizer.Enabled = Plugin.TorchOptimizerEnabled.Value;
            TorchOptimizer.TorchParticleLifetime = Plugin.TorchParticleLifetime.Value;
        }
        else if (key.Contains("Smoke") || key.Contains("дыма"))
        {
            SmokePatch.Enabled = Plugin.SmokeOptimizationEnabled.Value;
        }
        else if (key.Contains("Object Pooling") || key.Contains("Пул объектов"))
        {
            ObjectPoolManager.Enabled = Plugin.ObjectPoolingEnabled.Value;
            // Disabling pooling also empties the pool.
            if (!ObjectPoolManager.Enabled) ObjectPoolManager.Clear();
        }
        else if (key.Contains("Light Culling") || key.Contains("Куллинг источников света"))
        {
            VPOLightCullingManager.Enabled = Plugin.LightCullingEnabled.Value;
            if (VPOLightCullingManager.Instance != null)
            {
                // With a live instance, enabling rescans the scene's lights and disabling clears
                // them.
                if (VPOLightCullingManager.Enabled) VPOLightCullingManager.Instance.ScanSceneLights();
                else VPOLightCullingManager.Instance.Clear();
            }
        }
        else if (key.Contains("AI Throttling") || key.Contains("Замедление далекого ИИ"))
        {
            AIPatches.Enabled = Allowed(Plugin.AiOptimizationEnabled);
        }
        else if (key.Contains("Max Pathfinding Per Frame") || key.Contains("Макс. поисков путей"))
        {
            PathfindingScheduler.MaxRequestsPerFrame = Plugin.MaxPathRequestsPerFrame.Value;
        }
        else if (key.Contains("Physics LOD") || key.Contains("LOD физики персонажей"))
        {
            CharacterPhysicsLODPatches.Enabled = Allowed(Plugin.CharacterPhysicsLODEnabled);
            CharacterPhysicsLODPatches.NearDistance = Plugin.CharacterPhysicsLODNearDist.Value;
            CharacterPhysicsLODPatches.FarDistance = Plugin.CharacterPhysicsLODFarDist.Value;
        }
        else if (key.Contains("Tamed") || key.Contains("прирученных"))
        {
            TamedIdleOptimizer.Enabled = Allowed(Plugin.TamedIdleEnabled);
            TamedIdleOptimizer.DistanceFromCombat = Plugin.TamedIdleDistanceFromCombat.Value;
            TamedIdleOptimizer.BaseDetectionRadius = Plugin.TamedIdleBaseDetectionRadius.Value;
            TamedIdleOptimizer.DisableColliders = Plugin.TamedIdleDisableColliders.Value;
            TamedIdleOptimizer.WakeUpDistance = Plugin.TamedIdleWakeUpDistance.Value;
        }
        else if (key.Contains("Smart ZDO") || key.Contains("ZDO"))
        {
            // Any key containing "ZDO" ends here unless an earlier branch matched it first.
            ZDOOptimizer.Enabled = Allowed(Plugin.ZDOSmartSortingEnabled);
        }
        else if (key.Contains("Minimap") || key.Contains("миникарты"))
        {
            MinimapOptimizer.Enabled = Plugin.MinimapOptimizationEnabled.Value;
        }
        else if (key.Contains("Chunky"))
        {
            ChunkyManager.Enabled = Plugin.ChunkyEnabled.Value;
            ChunkyManager.GenDelay = Plugin.ChunkyGenDelay.Value;
            ChunkyManager.MinFPS = Plugin.ChunkyMinFPS.Value;
            // Disabling also stops a pregeneration run on the live instance.
            if (!ChunkyManager.Enabled && ChunkyManager.Instance != null) ChunkyManager.Instance.StopPregeneration();
        }
        else if (key.Contains("Default Layer Cull") || key.Contains("слоя Default"))
        {
            RenderOptimizer.DefaultLayerCullDistance = Plugin.DefaultLayerCullDist.Value;
            // Reapplies cull distances to the main camera at once, as SyncGraphicsAndLOD does.
            RenderOptimizer.ApplyCameraCullDistances(Camera.main);
        }
        else if (key.Contains("Scene LOD Far Distance") || key.Contains("Дистанция отключения LOD"))
        {
            SceneLODOptimizer.FarDistance = Plugin.SceneLODFarDist.Value;
        }
    }

    private static void SyncEngineAndPriority()
    {
        EngineCoreOptimizer.Apply(Plugin.AsyncUploadBufferMB.Value, Plugin.AsyncUploadTimeSliceMs.Value);
        ProcessPriorityManager.ApplyPriority(Plugin.ProcessPriority.Value);
    }

    private static void SyncMemoryAndGC()
    {
        GCPatches.Enabled = Plugin.GcControlEnabled.Value;
        JitPatches.Enabled = Plugin.JitWarmupEnabled.Value;
        // Like the dispatch branch, it goes through Allowed, so a suppressed key keeps async
        // saving off.
        AsyncSavePatches.Enabled = Allowed(Plugin.AsyncSaveEnabled);
    }

    private static void SyncFrameBudget()
    {
        FrameBudgetGuard.Enabled = Plugin.FrameBudgetGuardEnabled.Value;
        FrameBudgetGuard.ThresholdMs = Plugin.FrameBudgetThresholdMs.Value;
        FrameBudgetGuard.ThrottledDelta = Plugin.FrameBudgetThrottledDelta.Value;
        FrameBudgetGuard.NormalDelta = Plugin.FrameBudgetNormalDelta.Value;
        FrameBudgetGuard.PlayerUnscaledAnimations = Plugin.PlayerUnscaledAnimations.Value;
    }

    private static void SyncTerrainAndVegetation()
    {
        ZoneSystemPlaceVegetationPatch.Enabled = Allowed(Plugin.VegetationSpawnOptimized);
        ZoneSystemPlaceVegetationPatch.MaxBudgetMs = Plugin.VegetationSpawnBudgetMs.Value;
        TerrainMeshCache.Enabled = Plugin.TerrainMeshCacheEnabled.Value;
        TerrainMeshManager.Enabled = Allowed(Plugin.TerrainMeshLodEnabled);
        TerrainMeshManager.CameraFarClip = Plugin.CameraFarClipDistance.Value;
        TerrainMeshManager.LodTransitionMultiplier = Plugin.LodTransitionDistanceMult.Value;
        TerrainMeshManager.FogDistanceMultiplier = Plugin.FogDistanceMultiplier.Value;
        // Runs whether or not the terrain feature is enabled, unlike the dispatch branch, which
        // applies these only when it is on.
        TerrainMeshManager.ApplyCameraSettings(Camera.main);
        TerrainMeshManager.RefreshTerrainLODSettings();
    }

    private static void SyncGraphicsAndLOD()
    {
        GPUInstancingManager.Enabled = Plugin.GPUInstancingEnabled.Value;
        StaticBatchingManager.Enabled = Allowed(Plugin.StaticBatchingEnabled);
        StaticBatchingManager.AutoRun = Plugin.StaticBatchingAutoRun.Value;
        StaticBatchingManager.SettleCooldown = Plugin.StaticBatchingSettleCooldown.Value;
        StaticBatchingManager.MaxPerFrame = Plugin.StaticBatchingMaxPerFrame.Value;
        StaticBatchingManager.SavedBatchPoints = Plugin.SavedBatchPoints.Value;

        LODGenerator.Enabled = Plugin.LODGenerationEnabled.Value;
        LODGenerator.LOD1Quality = Plugin.LOD1Quality.Value;
        LODGenerator.LOD2Quality = Plugin.LOD2Quality.Value;
        LODGenerator.MinVertexCount = Plugin.LODMinVertexCount.Value;

        VanillaCameraCachePatches.Enabled = Plugin.VanillaCameraCacheEnabled.Value;
        RenderOptimizer.DefaultLayerCullDistance = Plugin.DefaultLayerCullDist.Value;
        SceneLODOptimizer.FarDistance = Plugin.SceneLODFarDist.Value;
        // Applied after the cull distance is set, so the main camera gets the new value.
        RenderOptimizer.ApplyCameraCullDistances(Camera.main);
    }

    private static void SyncTexturesAndParticles()
    {
        TextureOptimizer.MipmapStreamingEnabled = Plugin.MipmapStreamingEnabled.Value;
        TextureOptimizer.MipmapStreamingBudgetMB = Plugin.MipmapStreamingBudgetMB.Value;
        TextureOptimizer.MipmapStreamingMaxLevelReduction = Plugin.MipmapStreamingMaxLevelReduction.Value;
        TextureOptimizer.TextureOptimizationEnabled = Plugin.TextureOptimizationEnabled.Value;
        TextureOptimizer.TextureDownscaleMultiplier = Plugin.TextureDownscaleMultiplier.Value;
        // Applied after all five texture values are set, so ApplyTextureQuality sees a consistent
        // set.
        TextureOptimizer.ApplyTextureQuality();

        TorchOptimizer.Enabled = Plugin.TorchOptimizerEnabled.Value;
        TorchOptimizer.TorchParticleLifetime = Plugin.TorchParticleLifetime.Value;
        SmokePatch.Enabled = Plugin.SmokeOptimizationEnabled.Value;
        ObjectPoolManager.Enabled = Plugin.ObjectPoolingEnabled.Value;
    }

    private static void SyncLights()
    {
        // Only the flag is set here; the scene scan happens in the dispatch branch, not during a
        // full sync.
        VPOLightCullingManager.Enabled = Plugin.LightCullingEnabled.Value;
    }

    private static void SyncAIAndCreatures()
    {
        AIPatches.Enabled = Allowed(Plugin.AiOptimizationEnabled);
        PathfindingScheduler.MaxRequestsPerFrame = Plugin.MaxPathRequestsPerFrame.Value;
        CharacterPhysicsLODPatches.Enabled = Allowed(Plugin.CharacterPhysicsLODEnabled);
        CharacterPhysicsLODPatches.NearDistance = Plugin.CharacterPhysicsLODNearDist.Value;
        CharacterPhysicsLODPatches.FarDistance = Plugin.CharacterPhysicsLODFarDist.Value;
        TamedIdleOptimizer.Enabled = Allowed(Plugin.TamedIdleEnabled);
        TamedIdleOptimizer.DistanceFromCombat = Plugin.TamedIdleDistanceFromCombat.Value;
        TamedIdleOptimizer.BaseDetectionRadius = Plugin.TamedIdleBaseDetectionRadius.Value;
        TamedIdleOptimizer.DisableColliders = Plugin.TamedIdleDisableColliders.Value;
        TamedIdleOptimizer.WakeUpDistance = Plugin.TamedIdleWakeUpDistance.Value;
    }

    private static void SyncNetworkAndWorld()
    {
        // Goes through Allowed, so a key suppressed by the compatibility guard keeps the ZDO sort
        // prefix off.
        ZDOOptimizer.Enabled = Allowed(Plugin.ZDOSmartSortingEnabled);
        MinimapOptimizer.Enabled = Plugin.MinimapOptimizationEnabled.Value;
        ChunkyManager.Enabled = Plugin.ChunkyEnabled.Value;
        ChunkyManager.GenDelay = Plugin.ChunkyGenDelay.Value;
        ChunkyManager.MinFPS = Plugin.ChunkyMinFPS.Value;
    }

    private static void SyncUI()
    {
        VPOSettingsMenu.MenuHotkey = Plugin.MenuHotkey.Value;
        VPOSettingsMenu.BatchHotkey = Plugin.BatchHotkey.Value;
        SceneLoaderPatch.SkipIntro = Plugin.SkipIntro.Value;
    }
}

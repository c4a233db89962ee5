/*
 * Detects other plugins that would clash with this optimizer's Harmony patches and switches the
 * affected subsystems off for the current session, without touching the config file. Initialize
 * binds three settings, stores the Harmony instance used later for unpatching and builds the
 * type-to-disable-action map. It then runs a plugin-list scan against a small rule table and,
 * unless sensitivity is KnownOnly, a scan of every patched method for foreign prefixes,
 * transpilers and postfixes. Both scans lead into DisableModuleInMemory, which blacklists patch
 * types, removes their patches from the stored instance and clears module flags. CanSafelyPatch
 * answers from the shared blacklists whether a patch class may still be applied, and a postfix on
 * FejdStartup.Awake repeats both scans later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValheimEngineOptimizer.Modules
{
    /// <summary>
    /// All state is static and shared by every caller. The blacklists, report and processed-rule
    /// set only grow during a session; the disable-action map is the only collection that gets
    /// cleared, when Initialize rebuilds it.
    /// </summary>
    public static class ModConflictGuard
    {
        /// <summary>
        /// Defaults apply until Initialize overwrites them from config. When false, no scans run
        /// from Initialize or the late audit, and CanSafelyPatch returns true for every class.
        /// </summary>
        public static bool Enabled = true;
        /// <summary>
        /// Decides which foreign hooks count as conflicts in ScanActiveHarmonyPatches. KnownOnly
        /// skips that scan entirely, both in Initialize and in the late audit.
        /// </summary>
        public static ConflictSensitivity Sensitivity = ConflictSensitivity.Conservative;
        /// <summary>
        /// Gates warning output only; reports are still added to the conflict report list when this
        /// is false.
        /// </summary>
        public static bool LogResolutions = true;

        /// <summary>
        /// This plugin's GUID, compared case-insensitively so the plugin skips itself in the plugin
        /// list and recognises its own Harmony patches.
        /// </summary>
        private const string PluginGuid = "com.Dalnono.ValheimPerformanceOverhaul_WATER";

        private static ConfigFile _configFile;
        /// <summary>
        /// Harmony instance whose patches UnpatchClass removes. While it is null (before
        /// Initialize), DisableModuleForType still blacklists types and runs disable actions but
        /// removes no patches.
        /// </summary>
        private static Harmony _guardHarmonyInstance;

        // Карты состояний
        private static readonly HashSet<Type> _disabledPatchTypes = new HashSet<Type>();
        /// <summary>
        /// Game types found hooked by another plugin; CanSafelyPatch refuses any patch class whose
        /// attribute targets include one of them.
        /// </summary>
        private static readonly HashSet<Type> _disabledTargetTypes = new HashSet<Type>();
        /// <summary>
        /// Labels of modules already switched off, compared case-insensitively. A label that is
        /// already present is not logged again, and IsConfigSuppressed reads this set.
        /// </summary>
        private static readonly HashSet<string> _suppressedConfigKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Human-readable entry for every resolution, exposed read-only through GetConflictReport.
        /// </summary>
        private static readonly List<string> _conflictReport = new List<string>();
        /// <summary>
        /// GuidParts of rules already applied, so the late audit does not run again a rule that the
        /// first scan already matched.
        /// </summary>
        private static readonly HashSet<string> _processedRules = new HashSet<string>();

        // База правил для известных тяжеловесов
        private struct KnownModRule
        {
            /// <summary>
            /// Lowercase fragment searched for inside the lowercased plugin GUID and display name;
            /// an uppercase letter here could never match.
            /// </summary>
            public string ModGuidPart;
            /// <summary>
            /// ModFriendlyName, ModuleName and Reason are used only to build the report line.
            /// </summary>
            public string ModFriendlyName;
            /// <summary>
            /// Runs once, when the rule first matches; if it is null, only the report is written.
            /// </summary>
            public Action DisableAction;
            public string ModuleName;
            public string Reason;
        }

        /// <summary>
        /// Checked in list order by RunKnownPluginScan, and several rules may fire in one scan.
        /// Overlapping disables, such as the physics LOD patches in two rules, add nothing new
        /// because the blacklists are sets and the flags are just set false again.
        /// </summary>
        private static readonly List<KnownModRule> KnownModRules = new List<KnownModRule>
        {
            new KnownModRule
            {
                ModGuidPart = "expand_world",
                ModFriendlyName = "Expand World",
                ModuleName = "Vegetation & Terrain",
                DisableAction = () =>
                {
                    // Each call blacklists the patch class, strips its patches and runs its mapped
                    // disable action. The label is what IsConfigSuppressed later reports; the
                    // second vegetation call reuses it, so it logs nothing new.
                    DisableModuleInMemory(typeof(ZoneSystemPlaceVegetationPatch), "Vegetation Spawn Slicing");
                    DisableModuleInMemory(typeof(VegetationOptimizerPatches), "Vegetation Spawn Slicing");
                    DisableModuleInMemory(typeof(TerrainMeshPatches), "Distant Terrain LOD Improvements");
                    // Setting the flags directly as well keeps these modules off even if a type
                    // has no entry in the disable-action map.
                    ZoneSystemPlaceVegetationPatch.Enabled = false;
                    TerrainMeshManager.Enabled = false;
                },
                Reason = "Мод кардинально меняет спавн растительности и генерацию высот."
            },
            new KnownModRule
            {
                ModGuidPart = "creaturelevelcontrol",
                ModFriendlyName = "Creature Level and Loot Control (CLLC)",
                ModuleName = "AI & Pathfinding",
                DisableAction = () =>
                {
                    // Both types share one label, so the second call adds no log line;
                    // PathfindingScheduler's mapped action also switches AIPatches off.
                    DisableModuleInMemory(typeof(AIPatches), "AI Throttling Enabled");
                    DisableModuleInMemory(typeof(PathfindingScheduler), "AI Throttling Enabled");
                    DisableModuleInMemory(typeof(CharacterPhysicsLODPatches), "Character Physics LOD");
                    // The mapped action for this type clears TamedIdleOptimizer.Enabled, not a
                    // flag on TamedIdlePatches itself.
                    DisableModuleInMemory(typeof(TamedIdlePatches), "Tamed Animal Idle Sleep");
                    AIPatches.Enabled = false;
                    CharacterPhysicsLODPatches.Enabled = false;
                },
                Reason = "CLLC полностью переписывает спавн, атаки и логику ИИ."
            },
            new KnownModRule
            {
                ModGuidPart = "valheim_raft",
                ModFriendlyName = "ValheimRAFT",
                ModuleName = "StaticBatching & PhysicsLOD",
                DisableAction = () =>
                {
                    DisableModuleInMemory(typeof(StaticBatchingPatches), "Static Batching Enabled");
                    DisableModuleInMemory(typeof(CharacterPhysicsLODPatches), "Character Physics LOD");
                    StaticBatchingManager.Enabled = false;
                    // The manager instance may not exist yet, so ClearAll is only attempted when
                    // it does.
                    StaticBatchingManager.Instance?.ClearAll();
                },
                Reason = "Подвижные базы на воде несовместимы со статическим батчингом."
            },
            new KnownModRule
            {
                ModGuidPart = "plan_build",
                ModFriendlyName = "PlanBuild",
                ModuleName = "StructureOptimizer & StaticBatching",
                DisableAction = () =>
                {
                    // StructureOptimizerPatches is filed under the static batching label, so this
                    // rule prints at most one suppression message. It prints none if the raft rule
                    // already used that label.
                    DisableModuleInMemory(typeof(StructureOptimizerPatches), "Static Batching Enabled");
                    DisableModuleInMemory(typeof(StaticBatchingPatches), "Static Batching Enabled");
                    StaticBatchingManager.Enabled = false;
                    StaticBatchingManager.Instance?.ClearAll();
                },
                Reason = "Чертежи и призрачные структуры несовместимы с объединением мешей."
            }
        };

        /// <summary>
        /// Keyed by the outermost patch class. DisableModuleForType looks up only the root type, so
        /// entries must use top-level types to be found.
        /// </summary>
        private static readonly Dictionary<Type, Action> _moduleDisableActions = new Dictionary<Type, Action>();
        /// <summary>
        /// Every class passed to CanSafelyPatch, each recorded once.
        /// </summary>
        private static readonly List<Type> _registeredPatchClasses = new List<Type>();
        /// <summary>
        /// Assembly of this guard; any patch method declared in it is treated as the plugin's own.
        /// </summary>
        private static readonly Assembly _currentAssembly = typeof(ModConflictGuard).Assembly;

        /// <summary>
        /// Lowercase fragments matched by substring against patch owners and patch-method assembly
        /// names; a match excludes the patch from conflict detection. Example: assembly 0Harmony
        /// lowercases to 0harmony and matches.
        /// </summary>
        private static readonly string[] IgnoredFrameworkIdentifiers = new string[]
        {
            "jotunn", "com.jotunn.jotunn", "bepinex", "org.bepinex", "0harmony", "harmony", "hookgen", 
            "monomod", "serversync", "piecemanager", "itemmanager", "locationmanager", 
            "creaturemanager", "skillmanager", "localizationcache"
        };

        /// <summary>
        /// Until this runs, Enabled keeps its default and no patches can be removed, because the
        /// stored Harmony instance is still null.
        /// </summary>
        public static void Initialize(ConfigFile config, Harmony harmonyInstance)
        {
            _configFile = config;
            _guardHarmonyInstance = harmonyInstance;

            // All three entries are bound before the Enabled check, so they appear in the config
            // even when the guard is switched off.
            string section = "0. Compatibility Guard";
            var enabledConfig = config.Bind(section, "Enable Smart Conflict Guard", true, 
                "Автоматически анализирует хуки сторонних модов и отключает конфликтующие подсистемы VPO во избежание сбоев.");
            var sensitivityConfig = config.Bind(section, "Conflict Detection Sensitivity", ConflictSensitivity.Conservative, 
                "Чувствительность детектора конфликтов:\n" +
                "- Conservative: отключает модули при сторонних Prefix/Transpiler.\n" +
                "- Aggressive: отключает при любом стороннем хуке.\n" +
                "- KnownOnly: только по базе модов.");
            var logConfig = config.Bind(section, "Log Conflict Resolutions", true, 
                "Выводить в консоль подробные отчеты об обнаруженных и предотвращенных конфликтах.");

            // Values are copied once here, and no change handler is attached to the entries.
            Enabled = enabledConfig.Value;
            Sensitivity = sensitivityConfig.Value;
            LogResolutions = logConfig.Value;

            // Built before the Enabled check, so the public DisableModuleInMemory still runs
            // mapped actions if it is called while the guard is off.
            RegisterModuleDisableMappings();

            if (!Enabled) return;

            // The plugin-list scan runs first, so rule-based disables are already in place when
            // the Harmony scan starts.
            RunKnownPluginScan();

            // In KnownOnly mode only the plugin list is checked, here and again at the late audit.
            if (Sensitivity != ConflictSensitivity.KnownOnly)
            {
                ScanActiveHarmonyPatches();
            }
        }

        /// <summary>
        /// Treats a patch as this plugin's when its method is declared in this assembly, its owner
        /// equals the plugin GUID, or its lowercased owner contains any of four fixed fragments. A
        /// null patch is not counted as ours.
        /// </summary>
        private static bool IsOurOwnPatch(Patch patch)
        {
            if (patch == null) return false;
            if (patch.PatchMethod != null && patch.PatchMethod.DeclaringType != null)
            {
                if (patch.PatchMethod.DeclaringType.Assembly == _currentAssembly)
                    return true;
            }
            if (string.Equals(patch.owner, PluginGuid, StringComparison.OrdinalIgnoreCase))
                return true;
            if (!string.IsNullOrEmpty(patch.owner))
            {
                string ownerLower = patch.owner.ToLowerInvariant();
                if (ownerLower.Contains("valheimengineoptimizer") || 
                    ownerLower.Contains("valheimperformanceoverhaul") || 
                    ownerLower.Contains("vpo_water") || 
                    ownerLower.Contains("dalnono"))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true when the owner or the patch method's assembly name contains any ignored
        /// identifier. A null patch, or one with neither an owner nor a declaring type, is not
        /// ignored.
        /// </summary>
        public static bool IsIgnoredFramework(Patch patch)
        {
            if (patch == null) return false;

            if (!string.IsNullOrEmpty(patch.owner))
            {
                string ownerLower = patch.owner.ToLowerInvariant();
                for (int i = 0; i < IgnoredFrameworkIdentifiers.Length; i++)
                {
                    if (ownerLower.Contains(IgnoredFrameworkIdentifiers[i]))
                        return true;
                }
            }

            // The assembly check catches patches whose owner string names none of the identifiers,
            // for example an empty owner.
            if (patch.PatchMethod != null && patch.PatchMethod.DeclaringType != null)
            {
                string assemblyName = patch.PatchMethod.DeclaringType.Assembly.GetName().Name;
                if (!string.IsNullOrEmpty(assemblyName))
                {
                    string asmLower = assemblyName.ToLowerInvariant();
                    for (int i = 0; i < IgnoredFrameworkIdentifiers.Length; i++)
                    {
                        if (asmLower.Contains(IgnoredFrameworkIdentifiers[i]))
                            return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Each entry runs when DisableModuleForType reaches that root class. Several entries share
        /// one flag: AIPatches and PathfindingScheduler both clear AIPatches.Enabled, and GCPatches
        /// and GCCollectPatch both clear GCPatches.Enabled.
        /// </summary>
        private static void RegisterModuleDisableMappings()
        {
            _moduleDisableActions.Clear();

            _moduleDisableActions[typeof(AIPatches)] = () => { AIPatches.Enabled = false; };
            _moduleDisableActions[typeof(PathfindingScheduler)] = () => { AIPatches.Enabled = false; };
            _moduleDisableActions[typeof(CharacterPhysicsLODPatches)] = () => { CharacterPhysicsLODPatches.Enabled = false; };
            _moduleDisableActions[typeof(TamedIdlePatches)] = () => { TamedIdleOptimizer.Enabled = false; };
            _moduleDisableActions[typeof(ZoneSystemPlaceVegetationPatch)] = () => { ZoneSystemPlaceVegetationPatch.Enabled = false; };
            _moduleDisableActions[typeof(VegetationOptimizerPatches)] = () => { VegetationOptimizerPatches.Enabled = false; };
            _moduleDisableActions[typeof(TerrainMeshPatches)] = () => { TerrainMeshManager.Enabled = false; };
            _moduleDisableActions[typeof(StructureOptimizerPatches)] = () => { StructureOptimizerPatches.Enabled = false; };
            // Entries with two statements also call a cleanup method on the manager. The
            // null-conditional form is used where a manager instance may be absent.
            _moduleDisableActions[typeof(StaticBatchingPatches)] = () => { StaticBatchingManager.Enabled = false; StaticBatchingManager.Instance?.ClearAll(); };
            _moduleDisableActions[typeof(AsyncSavePatches)] = () => { AsyncSavePatches.Enabled = false; };
            _moduleDisableActions[typeof(GCPatches)] = () => { GCPatches.Enabled = false; };
            _moduleDisableActions[typeof(GCCollectPatch)] = () => { GCPatches.Enabled = false; };
            _moduleDisableActions[typeof(JitPatches)] = () => { JitPatches.Enabled = false; };
            _moduleDisableActions[typeof(GPUInstancingPatches)] = () => { GPUInstancingManager.Enabled = false; GPUInstancingManager.ClearCache(); };
            _moduleDisableActions[typeof(LightCullingPatches)] = () => { VPOLightCullingManager.Enabled = false; VPOLightCullingManager.Instance?.Clear(); };
            _moduleDisableActions[typeof(LODGeneratorInitPatch)] = () => { LODGenerator.Enabled = false; };
            _moduleDisableActions[typeof(VanillaCameraCachePatches)] = () => { VanillaCameraCachePatches.Enabled = false; VPOCameraCache.Invalidate(); };
            _moduleDisableActions[typeof(ZDOOptimizer)] = () => { ZDOOptimizer.Enabled = false; };
            _moduleDisableActions[typeof(MinimapOptimizer)] = () => { MinimapOptimizer.Enabled = false; };
            _moduleDisableActions[typeof(ChunkyPatches)] = () => { ChunkyManager.Enabled = false; ChunkyManager.Instance?.StopPregeneration(); };
            _moduleDisableActions[typeof(SmokePatch)] = () => { SmokePatch.Enabled = false; };
            _moduleDisableActions[typeof(TorchOptimizer)] = () => { TorchOptimizer.Enabled = false; };
        }

        /// <summary>
        /// Сканирует все существующие патчи Harmony в рантайме 
        /// и ищет конфликты со сторонними модами.
        /// </summary>
        public static void ScanActiveHarmonyPatches()
        {
            // Any reflection or Harmony error aborts the rest of the scan and is logged as a
            // warning; methods handled before the error keep their disables.
            try
            {
                // Covers methods patched by any Harmony instance, not only this plugin's. The list
                // is copied first, because handling a conflict unpatches methods during the loop.
                List<MethodBase> patchedMethods = Harmony.GetAllPatchedMethods().ToList();
                if (patchedMethods.Count == 0) return;

                foreach (var method in patchedMethods)
                {
                    // Methods without a declaring type are skipped because the handler classifies
                    // conflicts by type name.
                    if (method == null || method.DeclaringType == null) continue;

                    Patches patchInfo = Harmony.GetPatchInfo(method);
                    if (patchInfo == null) continue;

                    // Own patches and framework patches are filtered out. Finalizers are not
                    // collected, so a finalizer alone never counts.
                    var foreignPrefixes = patchInfo.Prefixes.Where(p => !IsOurOwnPatch(p) && !IsIgnoredFramework(p)).ToList();
                    var foreignTranspilers = patchInfo.Transpilers.Where(p => !IsOurOwnPatch(p) && !IsIgnoredFramework(p)).ToList();
                    var foreignPostfixes = patchInfo.Postfixes.Where(p => !IsOurOwnPatch(p) && !IsIgnoredFramework(p)).ToList();

                    // Only methods with at least one remaining foreign hook go on.
                    if (foreignPrefixes.Count + foreignTranspilers.Count + foreignPostfixes.Count == 0) continue;

                    bool isConflict = false;
                    string hookType = "";

                    // Aggressive flags any foreign hook, including a lone postfix. Otherwise a
                    // transpiler outranks a prefix for the label, and methods with only foreign
                    // postfixes are left alone. Example: a foreign postfix on ZNet.SaveWorld
                    // disables async saving only under Aggressive.
                    if (Sensitivity == ConflictSensitivity.Aggressive)
                    {
                        isConflict = true;
                        hookType = "Сторонний хук (Агрессивный режим)";
                    }
                    else if (foreignTranspilers.Count > 0)
                    {
                        isConflict = true;
                        hookType = "Сторонний Transpiler (IL-инъекция)";
                    }
                    else if (foreignPrefixes.Count > 0)
                    {
                        isConflict = true;
                        hookType = "Сторонний Prefix (Перехват управления)";
                    }

                    if (isConflict)
                    {
                        // Owners come from all three lists even when only one kind triggered the
                        // conflict. Empty owners are dropped and duplicates merged, so the
                        // resulting string may be empty.
                        var conflictOwners = foreignPrefixes.Select(p => p.owner)
                            .Concat(foreignTranspilers.Select(p => p.owner))
                            .Concat(foreignPostfixes.Select(p => p.owner))
                            .Where(o => !string.IsNullOrEmpty(o)).Distinct();

                        string ownersStr = string.Join(", ", conflictOwners);
                        // Whether anything is disabled depends on the handler's fixed type and
                        // method table, not on the hook kind.
                        HandleDynamicConflict(method.DeclaringType, method.Name, ownersStr, hookType);
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[VPO Guard] Ошибка динамического сканирования Harmony: {ex.Message}");
            }
        }

        /// <summary>
        /// Matches by simple type name and method name, case-insensitively, and applies only the
        /// first matching branch. A pair that matches no branch produces no disable and no report.
        /// </summary>
        private static void HandleDynamicConflict(Type declaringType, string methodName, string foreignOwners, string hookType)
        {
            string typeName = declaringType.Name;
            bool conflictFound = false;

            // The AI branch uses substring matching on the type name, so for example MonsterAI or
            // BaseAI with UpdateAI qualify; the other branches need an exact type name.
            if ((typeName.IndexOf("AI", StringComparison.OrdinalIgnoreCase) >= 0 || typeName.IndexOf("Pathfinding", StringComparison.OrdinalIgnoreCase) >= 0) &&
                (methodName.Equals("UpdateAI", StringComparison.OrdinalIgnoreCase) || methodName.Equals("DoAttack", StringComparison.OrdinalIgnoreCase) || methodName.Equals("FindPath", StringComparison.OrdinalIgnoreCase)))
            {
                DisableModuleInMemory(typeof(AIPatches), "AI Throttling Enabled");
                DisableModuleInMemory(typeof(PathfindingScheduler), "AI Throttling Enabled");
                // Recording the game type also makes CanSafelyPatch refuse any other patch class
                // whose attributes target it.
                _disabledTargetTypes.Add(declaringType);
                conflictFound = true;
            }
            else if (typeName.Equals("ZoneSystem", StringComparison.OrdinalIgnoreCase) && methodName.Equals("PlaceVegetation", StringComparison.OrdinalIgnoreCase))
            {
                DisableModuleInMemory(typeof(ZoneSystemPlaceVegetationPatch), "Vegetation Spawn Slicing");
                DisableModuleInMemory(typeof(VegetationOptimizerPatches), "Vegetation Spawn Slicing");
                _disabledTargetTypes.Add(declaringType);
                conflictFound = true;
            }
            else if ((typeName.Equals("Character", StringComparison.OrdinalIgnoreCase) || typeName.Equals("CharacterAnimEvent", StringComparison.OrdinalIgnoreCase)) &&
                     (methodName.Equals("CustomFixedUpdate", StringComparison.OrdinalIgnoreCase) || methodName.Equals("UpdateGroundTilt", StringComparison.OrdinalIgnoreCase) || methodName.Equals("CalculateLiquidDepth", StringComparison.OrdinalIgnoreCase)))
            {
                DisableModuleInMemory(typeof(CharacterPhysicsLODPatches), "Character Physics LOD");
                _disabledTargetTypes.Add(declaringType);
                conflictFound = true;
            }
            else if ((typeName.Equals("WearNTear", StringComparison.OrdinalIgnoreCase) || typeName.Equals("Piece", StringComparison.OrdinalIgnoreCase)) && methodName.Equals("UpdateSupport", StringComparison.OrdinalIgnoreCase))
            {
                // Support-calculation hooks disable both the structure optimizer and static
                // batching under one label.
                DisableModuleInMemory(typeof(StructureOptimizerPatches), "Static Batching Enabled");
                DisableModuleInMemory(typeof(StaticBatchingPatches), "Static Batching Enabled");
                _disabledTargetTypes.Add(declaringType);
                conflictFound = true;
            }
            else if (typeName.Equals("ZNet", StringComparison.OrdinalIgnoreCase) && methodName.Equals("SaveWorld", StringComparison.OrdinalIgnoreCase))
            {
                DisableModuleInMemory(typeof(AsyncSavePatches), "Async World Saving");
                _disabledTargetTypes.Add(declaringType);
                conflictFound = true;
            }
            else if (typeName.Equals("ZDOMan", StringComparison.OrdinalIgnoreCase) && (methodName.Equals("ServerSortSendZDOS", StringComparison.OrdinalIgnoreCase) || methodName.Equals("CreateSyncList", StringComparison.OrdinalIgnoreCase)))
            {
                DisableModuleInMemory(typeof(ZDOOptimizer), "Smart ZDO Sorting");
                _disabledTargetTypes.Add(declaringType);
                conflictFound = true;
            }

            if (conflictFound)
            {
                // The text includes the owners and the hook label, so the same method hooked by
                // the same owners in the late audit gives an identical string and is neither
                // stored nor logged twice.
                string report = $"[VPO Guard - Динамический поиск] Обнаружен сторонний мод [{foreignOwners}] на {typeName}.{methodName} ({hookType}). " +
                                $"Конфликтующий модуль VPO безопасно изолирован в памяти.";
                if (!_conflictReport.Contains(report))
                {
                    _conflictReport.Add(report);
                    if (LogResolutions)
                    {
                        Debug.LogWarning(report);
                    }
                }
            }
        }

        /// <summary>
        /// Отключает модуль в памяти, снимая его патчи, без изменения конфигурации на диске, 
        /// и изолирует вложенные классы патчей.
        /// </summary>
        public static void DisableModuleInMemory(Type patchClass, string configKeyName)
        {
            // A null class does nothing, not even suppression of the label.
            if (patchClass == null) return;

            // Unpatching and the mapped action run even when this label was seen before; only the
            // log line is deduplicated.
            DisableModuleForType(patchClass);

            // HashSet.Add returns false for a label that is already suppressed, so each label is
            // logged at most once per session.
            if (!string.IsNullOrEmpty(configKeyName) && _suppressedConfigKeys.Add(configKeyName))
            {
                if (LogResolutions)
                {
                    Debug.LogWarning($"[VPO Guard] Модуль '{configKeyName}' временно переведен в режим совместимости (конфигурация на диске не затронута).");
                }
            }
        }

        // --- Статический анализ известных модов ---
        public static void RunKnownPluginScan()
        {
            // BepInEx's table of loaded plugins, keyed by GUID. If it is null or empty there is
            // nothing to match yet, and the late audit tries again.
            var plugins = Chainloader.PluginInfos;
            if (plugins == null || plugins.Count == 0) return;

            foreach (var rule in KnownModRules)
            {
                // A rule that matched in an earlier scan is skipped.
                if (_processedRules.Contains(rule.ModGuidPart)) continue;

                foreach (var kvp in plugins)
                {
                    string guid = kvp.Key;
                    // The plugin never matches its own rules, because its GUID is skipped before
                    // the name is checked.
                    if (string.Equals(guid, PluginGuid, StringComparison.OrdinalIgnoreCase)) continue;

                    string guidLower = guid.ToLowerInvariant();
                    // A missing plugin info or metadata name becomes an empty string, which leaves
                    // only the GUID to match.
                    string nameLower = (kvp.Value?.Metadata?.Name ?? "").ToLowerInvariant();

                    if (guidLower.Contains(rule.ModGuidPart) || nameLower.Contains(rule.ModGuidPart))
                    {
                        // The rule is marked processed after its action runs, so a later scan
                        // cannot apply it again.
                        rule.DisableAction?.Invoke();
                        _processedRules.Add(rule.ModGuidPart);

                        string report = $"[VPO Guard] Обнаружен мод '{rule.ModFriendlyName}' ({guid}). Модуль [{rule.ModuleName}] изолирован в памяти. Причина: {rule.Reason}";
                        _conflictReport.Add(report);
                        
                        if (LogResolutions)
                        {
                            Debug.LogWarning(report);
                        }
                        // Stops at the first plugin that matches this rule and moves on to the
                        // next rule.
                        break;
                    }
                }
            }
        }

        // --- Проверка классов патчей ---

        private static void DisablePatchTypeHierarchy(Type rootType)
        {
            // Blacklists the type and its directly nested types; types nested more than one level
            // deep are not added.
            if (rootType == null) return;

            _disabledPatchTypes.Add(rootType);

            var nestedTypes = rootType.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic);
            for (int i = 0; i < nestedTypes.Length; i++)
            {
                _disabledPatchTypes.Add(nestedTypes[i]);
            }
        }

        /// <summary>
        /// True when the class carries HarmonyPatch, counting inherited attributes, or when any
        /// method has HarmonyPatch or a prefix, postfix, transpiler or finalizer attribute.
        /// </summary>
        public static bool IsHarmonyPatchType(Type type)
        {
            if (type == null) return false;
            if (type.GetCustomAttributes(typeof(HarmonyPatch), true).Length > 0)
                return true;

            return type.GetMethods(BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                       .Any(m => m.GetCustomAttributes(typeof(HarmonyPatch), true).Length > 0 ||
                                 m.GetCustomAttributes(typeof(HarmonyPrefix), false).Length > 0 ||
                                 m.GetCustomAttributes(typeof(HarmonyPostfix), false).Length > 0 ||
                                 m.GetCustomAttributes(typeof(HarmonyTranspiler), false).Length > 0 ||
                                 m.GetCustomAttributes(typeof(HarmonyFinalizer), false).Length > 0);
        }

        /// <summary>
        /// Collects the declaringType named by class-level and method-level HarmonyPatch
        /// attributes. Attributes that name no type contribute nothing, and a null class yields an
        /// empty set.
        /// </summary>
        private static IEnumerable<Type> GetPatchTargetTypes(Type patchClass)
        {
            var targets = new HashSet<Type>();
            if (patchClass == null) return targets;

            foreach (HarmonyPatch attr in patchClass.GetCustomAttributes(typeof(HarmonyPatch), true))
            {
                if (attr.info.declaringType != null)
                    targets.Add(attr.info.declaringType);
            }

            var methods = patchClass.GetMethods(BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            foreach (var method in methods)
            {
                var methodPatchAttrs = method.GetCustomAttributes(typeof(HarmonyPatch), true);
                foreach (HarmonyPatch attr in methodPatchAttrs)
                {
                    if (attr.info.declaringType != null)
                        targets.Add(attr.info.declaringType);
                }
            }

            return targets;
        }

        /// <summary>
        /// Returns false with a reason when the class or its immediate declaring type is
        /// blacklisted, or when any attribute target type is marked as hooked by another plugin.
        /// With the guard off it always returns true. Example: after ZNet.SaveWorld is found
        /// hooked, a class marked [HarmonyPatch(typeof(ZNet), ...)] is refused.
        /// </summary>
        public static bool CanSafelyPatch(Type patchClass, string modGuid, out string conflictReason)
        {
            conflictReason = string.Empty;
            if (!Enabled) return true;

            // Each class is recorded once, before any check runs.
            if (!_registeredPatchClasses.Contains(patchClass)) _registeredPatchClasses.Add(patchClass);

            // Проверка на наличие в черных списках
            if (_disabledPatchTypes.Contains(patchClass) || (patchClass.DeclaringType != null && _disabledPatchTypes.Contains(patchClass.DeclaringType)))
            {
                conflictReason = "Модуль отключен защитой совместимости.";
                return false;
            }

            var targetTypes = GetPatchTargetTypes(patchClass);
            foreach (var target in targetTypes)
            {
                if (target != null && _disabledTargetTypes.Contains(target))
                {
                    conflictReason = $"Целевой класс [{target.Name}] перехвачен сторонним модом.";
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Example: for a class Outer+Inner the root is Outer. Outer, Inner and their direct nested
        /// types are blacklisted, patches tied to either class are removed, and only Outer's map
        /// entry runs.
        /// </summary>
        public static void DisableModuleForType(Type patchClass)
        {
            if (patchClass == null) return;

            Type rootClass = patchClass;
            while (rootClass.DeclaringType != null)
            {
                rootClass = rootClass.DeclaringType;
            }

            DisablePatchTypeHierarchy(rootClass);
            // When patchClass is already the root, these second calls repeat the same work with no
            // further effect.
            DisablePatchTypeHierarchy(patchClass);

            UnpatchClass(_guardHarmonyInstance, rootClass);
            UnpatchClass(_guardHarmonyInstance, patchClass);

            if (_moduleDisableActions.TryGetValue(rootClass, out var action))
            {
                action?.Invoke();
            }
        }

        /// <summary>
        /// Only methods patched by the given instance are examined. A patch is removed when its
        /// method is declared by patchType or appears among patchType's static methods.
        /// </summary>
        public static void UnpatchClass(Harmony harmony, Type patchType)
        {
            if (harmony == null || patchType == null) return;
            try
            {
                var patchedMethods = harmony.GetPatchedMethods().ToList();
                foreach (var method in patchedMethods)
                {
                    var patchInfo = Harmony.GetPatchInfo(method);
                    if (patchInfo == null) continue;

                    List<Patch> allPatches = new List<Patch>();
                    allPatches.AddRange(patchInfo.Prefixes);
                    allPatches.AddRange(patchInfo.Postfixes);
                    allPatches.AddRange(patchInfo.Transpilers);
                    allPatches.AddRange(patchInfo.Finalizers);

                    var typeMethods = patchType.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

                    foreach (var p in allPatches)
                    {
                        if (p.PatchMethod != null)
                        {
                            if (p.PatchMethod.DeclaringType == patchType || typeMethods.Contains(p.PatchMethod))
                            {
                                // Removes just this patch method and leaves other patches on the
                                // target in place.
                                harmony.Unpatch(method, p.PatchMethod);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure stops removal for this type and is only logged, so some of its patches
                // may stay applied.
                Debug.LogWarning($"[VPO Guard] Ошибка динамического снятия патча {patchType.Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Runs from the FejdStartup.Awake postfix to catch plugins loaded and patches applied
        /// after Initialize; rules already processed and duplicate reports are skipped.
        /// </summary>
        public static void PerformLateCompatibilityAudit()
        {
            if (!Enabled) return;

            RunKnownPluginScan();
            if (Sensitivity != ConflictSensitivity.KnownOnly)
                ScanActiveHarmonyPatches();
        }

        /// <summary>
        /// Matches case-insensitively against the labels passed to DisableModuleInMemory.
        /// </summary>
        public static bool IsConfigSuppressed(string configKey)
        {
            return _suppressedConfigKeys.Contains(configKey);
        }

        /// <summary>
        /// Read-only wrapper over the live list, so entries added later also appear through it.
        /// </summary>
        public static IReadOnlyList<string> GetConflictReport()
        {
            return _conflictReport.AsReadOnly();
        }
    }

    /// <summary>
    /// Marking the class [HarmonyPatch] lets Harmony's attribute scan find the method-level patch
    /// below.
    /// </summary>
    [HarmonyPatch]
    public static class ModConflictGuardLateAuditPatch
    {
        /// <summary>
        /// As a postfix with the last priority, this runs after other postfixes on Awake and
        /// repeats the scans once the start scene comes up.
        /// </summary>
        [HarmonyPatch(typeof(FejdStartup), "Awake")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void OnFejdStartupAwake()
        {
            ModConflictGuard.PerformLateCompatibilityAudit();
        }
    }
}

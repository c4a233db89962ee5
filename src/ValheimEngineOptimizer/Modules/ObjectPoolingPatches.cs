/*
 * Wires the object pool into the game through Harmony. A fixed whitelist of effect prefab names is
 * hashed once, and GetCleanHashCode maps runtime clone names back to those hashes so
 * ObjectPoolManager can decide what is poolable. Scene start initializes the pool, the local
 * player's spawn prewarms it, and the Instantiate calls inside Projectile.SpawnOnHit and
 * EffectList.Create are rewritten to go through InstantiateFromPool. DestroyNow and
 * ZNetScene.Destroy are intercepted to return tracked objects to the pool, and network shutdown
 * clears everything.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimEngineOptimizer.Modules
{
    /// <summary>
    /// Prefab-name-first pooling setup.
    /// ZNetScene.Awake initializes the pool;
    /// prewarm waits for the first local player.
    /// Projectile.SpawnOnHit and EffectList.Create use the GameObject pool
    /// when their prefabs are non-networked and use fallback instantiation otherwise.
    /// </summary>
    [HarmonyPatch]
    public static class ObjectPoolingPatches
    {
        /// <summary>
        /// Base names only. Membership is checked by hash, so a clone's name matches once
        /// GetCleanHashCode strips the suffix.
        /// </summary>
        private static readonly string[] _whitelistNames = new[]
        {
            "vfx_arrowhit",
            "vfx_BloodHit",
            "vfx_HitSparks"
        };

        private static readonly HashSet<int> _whitelistHashes = new HashSet<int>();

        /// <summary>
        /// Hashes the whitelist once with GetStableHashCode; GetCleanHashCode must give the same
        /// value for these names.
        /// </summary>
        static ObjectPoolingPatches()
        {
            for (int i = 0; i < _whitelistNames.Length; i++)
                _whitelistHashes.Add(_whitelistNames[i].GetStableHashCode());
        }

        private const string CloneSuffix = "(Clone)";

        /// <summary>
        /// Generic clean hash: strips a trailing "(Clone)" and any trailing whitespace,
        /// then hashes only the base name so that prewarm-stored hashes and runtime
        /// clone-name hashes always match. Also used by ObjectPoolManager.
        /// </summary>
        public static int GetCleanHashCode(string name)
        {
            // Null or empty gives 0, the value ObjectPoolManager caches as not poolable.
            if (string.IsNullOrEmpty(name))
                return 0;

            int end = name.Length;

            // Example: "vfx_arrowhit(Clone)" has its 7-character suffix cut, and "vfx_BloodHit
            // (Clone)" then loses the space as well, leaving the bare base name. The suffix is
            // removed at most once.
            if (name.EndsWith(CloneSuffix, StringComparison.Ordinal))
                end -= CloneSuffix.Length;

            while (end > 0 && char.IsWhiteSpace(name[end - 1]))
                end--;

            // Same scheme as GetStableHashCode, applied to the clean prefix
            unchecked
            {
                // Two accumulators take alternate characters. Each step multiplies by 33 (a shift
                // plus an add) and XORs in the character, and a NUL ends the walk early. unchecked
                // lets the arithmetic wrap instead of throwing.
                int hash1 = 5381;
                int hash2 = hash1;
                for (int i = 0; i < end && name[i] != '\0'; i += 2)
                {
                    hash1 = ((hash1 << 5) + hash1) ^ name[i];
                    if (i + 1 >= end || name[i + 1] == '\0')
                        break;
                    hash2 = ((hash2 << 5) + hash2) ^ name[i + 1];
                }
                return hash1 + hash2 * 1566083941;
            }
        }

        // TryGetCleanHash deliberately removes the runtime clone suffix,
        // matching prewarm-stored hashes and runtime clone-name hashes.
        public static bool TryGetCleanHash(string name, out int hash)
        {
            // The hash is always written out, even when it is not whitelisted; only the return
            // value says whether pooling applies.
            hash = GetCleanHashCode(name);
            return _whitelistHashes.Contains(hash);
        }

        [HarmonyPatch(typeof(ZNetScene))]
        [HarmonyPatch("Awake")]
        [HarmonyPostfix]
        private static void OnZNetSceneAwake()
        {
            if (ObjectPoolManager.Enabled)
                ObjectPoolManager.Initialize();
        }

        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        [HarmonyPostfix]
        private static void PrewarmOnSpawn(Player __instance)
        {
            // Spawns of other players are ignored. Each later local spawn only tops the queues
            // back up to these counts.
            if (!ObjectPoolManager.Enabled || __instance != Player.m_localPlayer)
                return;

            // Whitelist defines the expected initial pool population.
            // Counts are intentionally modest to avoid cloning a large number
            // of prefabs at once.
            ObjectPoolManager.PrewarmPool("vfx_arrowhit", 15);
            ObjectPoolManager.PrewarmPool("vfx_BloodHit", 15);
            ObjectPoolManager.PrewarmPool("vfx_HitSparks", 10);
        }
        /// <summary>
        /// Runs before other prefixes on DestroyNow, so the pool claims tracked objects first.
        /// </summary>
        [HarmonyPatch(typeof(TimedDestruction), nameof(TimedDestruction.DestroyNow))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool TimedDestruction_DestroyNow_Prefix(TimedDestruction __instance)
        {
            if (!ObjectPoolManager.Enabled || __instance == null)
                return true;
            // Returning false skips native DestroyNow for objects returned to the pool.
            return !ObjectPoolManager.TryReturnObject(__instance.gameObject);
        }

        /// <summary>
        /// Applies the same rule to ZNetScene.Destroy: a tracked object is pooled and the native
        /// destroy is skipped, and anything else passes through.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene))]
        [HarmonyPatch(nameof(ZNetScene.Destroy))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool ZNetDestroyPrefix(GameObject go)
        {
            if (!ObjectPoolManager.Enabled || go == null)
                return true;
            return !ObjectPoolManager.TryReturnObject(go);
        }

        [HarmonyPatch(typeof(Projectile), "SpawnOnHit")]
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpile_Projectile_SpawnOnHit(
            IEnumerable<CodeInstruction> instructions) =>
            ReplaceInstantiateCalls(instructions);

        [HarmonyPatch(typeof(EffectList), nameof(EffectList.Create))]
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpile_EffectList_Create(
            IEnumerable<CodeInstruction> instructions) =>
            ReplaceInstantiateCalls(instructions);

        /// <summary>
        /// Swaps each matching call for a static call to InstantiateFromPool and yields every other
        /// instruction unchanged. Callvirt becomes Call because the target is static. The stack
        /// arguments stay as they were, so they must line up with InstantiateFromPool's original,
        /// position and rotation.
        /// </summary>
        private static IEnumerable<CodeInstruction> ReplaceInstantiateCalls(
            IEnumerable<CodeInstruction> instructions)
        {
            var poolMethod = AccessTools.Method(
                typeof(ObjectPoolManager),
                "InstantiateFromPool");

            foreach (CodeInstruction instruction in instructions)
            {
                if ((instruction.opcode == System.Reflection.Emit.OpCodes.Call ||
                     instruction.opcode == System.Reflection.Emit.OpCodes.Callvirt) &&
                    instruction.operand is System.Reflection.MethodInfo method &&
                    method.Name == "Instantiate" &&
                    IsGameObjectInstantiate(method))
                {
                    instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                    instruction.operand = poolMethod;
                    yield return instruction;
                    continue;
                }

                yield return instruction;
            }
        }

        /// <summary>
        /// Accepts a three-parameter method whose return type is GameObject, or whose first generic
        /// argument is GameObject; other Instantiate overloads are left alone.
        /// </summary>
        private static bool IsGameObjectInstantiate(System.Reflection.MethodInfo method)
        {
            System.Reflection.ParameterInfo[] parameters = method.GetParameters();
            if (parameters.Length != 3)
                return false;

            if (method.ReturnType == typeof(GameObject))
                return true;

            System.Type[] genericArgs = method.GetGenericArguments();
            return genericArgs.Length > 0 && genericArgs[0] == typeof(GameObject);
        }

        /// <summary>
        /// Clears the pool after every ZNet shutdown, whatever Enabled is set to.
        /// </summary>
        [HarmonyPatch(typeof(ZNet))]
        [HarmonyPatch(nameof(ZNet.Shutdown))]
        [HarmonyPostfix]
        private static void ClearPoolOnShutdown()
        {
            ObjectPoolManager.Clear();
        }
    }
}

/*
 * JIT warm-up: when the start screen first wakes, the methods of the game's combat and GUI
 * classes are compiled ahead on a background task, once: RuntimeHelpers.PrepareMethod, then the
 * method's native code is asked for (GetFunctionPointer), which is what compiles it under Mono.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using HarmonyLib;

namespace ValheimEngineOptimizer.Modules
{
    [HarmonyPatch(typeof(FejdStartup), "Awake")]
    public static class JitPatches
    {
        public static bool Enabled = true;
        /// <summary>
        /// The warm-up, giving the number of methods compiled; null until it starts.
        /// </summary>
        public static Task<int> WarmUp { get; private set; }

        private static readonly Type[] CriticalTypes =
        {
            typeof(Character), typeof(Humanoid), typeof(Player), typeof(BaseAI), typeof(MonsterAI),
            typeof(Projectile), typeof(EffectList), typeof(Minimap), typeof(Menu)
        };

        [HarmonyPostfix]
        private static void Postfix()
        {
            if (!Enabled || WarmUp != null) return;
            WarmUp = Task.Run(() =>
            {
                int count = 0;
                foreach (Type type in CriticalTypes)
                    foreach (MethodInfo method in type.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        if (method.IsAbstract || method.ContainsGenericParameters) continue;
                        try { RuntimeHelpers.PrepareMethod(method.MethodHandle); method.MethodHandle.GetFunctionPointer(); count++; }
                        catch (Exception) { }
                    }
                return count;
            });
        }
    }
}

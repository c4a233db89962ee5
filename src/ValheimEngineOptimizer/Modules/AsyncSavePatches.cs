/*
 * Async world saving: ZNet.SaveWorld still takes its snapshot on the main thread, but the
 * file is written on a background task, one save after the other. A sync save (shutdown) waits
 * until the file is written.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using HarmonyLib;
using UnityEngine;

namespace ValheimEngineOptimizer.Modules
{
    [HarmonyPatch(typeof(ZNet), "SaveWorld")]
    public static class AsyncSavePatches
    {
        public static bool Enabled = true;
        private static Task _writes = Task.FromResult(0);

        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo write = AccessTools.Method(typeof(ZNet), "WriteWorldFile");
            foreach (CodeInstruction ci in instructions)
            {
                if (ci.Calls(write)) ci.operand = AccessTools.Method(typeof(AsyncSavePatches), nameof(WriteWorldFile));
                yield return ci;
            }
        }

        private static void WriteWorldFile(string path, byte[] data)
        {
            if (!Enabled)
            {
                _writes.Wait();
                ZNet.WriteWorldFile(path, data);
                return;
            }
            _writes = _writes.ContinueWith(_ =>
            {
                try { ZNet.WriteWorldFile(path, data); }
                catch (Exception ex) { Debug.LogError($"[VPO] Async world save failed: {ex.Message}"); }
            });
        }

        [HarmonyPostfix]
        private static void Postfix(bool sync)
        {
            if (sync) _writes.Wait();
        }
    }
}

using System;
using System.Reflection;
using UnityEngine;
namespace VPO_WATER.Modules.ENGINE {
    public static class JobSystemPatcher {
        public static void Apply(int requestedWorkers) {
            // Tries the CoreModule assembly first, then the older single UnityEngine assembly; if
            // neither resolves, the call does nothing.
            Type jobsType = Type.GetType("Unity.Jobs.LowLevel.Unsafe.JobsUtility, UnityEngine.CoreModule") ??
                            Type.GetType("Unity.Jobs.LowLevel.Unsafe.JobsUtility, UnityEngine");
            if (jobsType == null) return;
            PropertyInfo curProp = jobsType.GetProperty("JobWorkerCount", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            PropertyInfo maxProp = jobsType.GetProperty("JobWorkerMaximumCount", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            if (curProp != null && curProp.CanWrite) {
                // Zero or negative requests mean use the reported maximum worker count, falling
                // back to the processor count.
                int cores = requestedWorkers;
                // Jeśli cores <= 0, używamy maksymalnej dostępnej liczby wątków roboczych
                if (cores <= 0) {
                    int maxCores = maxProp != null ? (int)(maxProp.GetValue(null, null) ?? SystemInfo.processorCount) : SystemInfo.processorCount;
                    cores = Mathf.Max(1, maxCores);
                }
                int maxLimit = maxProp != null ? (int)maxProp.GetValue(null, null) : SystemInfo.processorCount;
                // Requests above the maximum are capped, e.g. 32 with a maximum of 15 gives 15.
                int finalCores = Mathf.Clamp(cores, 0, maxLimit);
                curProp.SetValue(null, finalCores, null);
            }
        }
    }
}

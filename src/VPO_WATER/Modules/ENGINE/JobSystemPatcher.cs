/*
 * Sets how many job worker threads the engine runs. It reaches the job utility type and its
 * worker-count properties through reflection, so it does nothing when they are absent.
 */
using System;
using UnityEngine;

namespace VPO_WATER.Modules.ENGINE
{
    public static class JobSystemPatcher
    {
        public static void Apply(int requestedWorkers)
        {
            var jobType = Type.GetType("Unity.Jobs.LowLevel.Unsafe.JobsUtility, UnityEngine.CoreModule")
                          ?? Type.GetType("Unity.Jobs.LowLevel.Unsafe.JobsUtility, UnityEngine");
            if (jobType == null) return;

            var workerCountProperty = jobType.GetProperty("JobWorkerCount",
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
            var maxCountProperty = jobType.GetProperty("JobWorkerMaximumCount",
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);

            if (workerCountProperty != null && workerCountProperty.CanWrite)
            {
                // A positive request is written as given, up to the maximum applied below.
                int target = requestedWorkers;
                // Zero or negative means use the maximum: the reported maximum worker count if
                // that property exists, otherwise the processor count, and never below 1.
                if (target <= 0)
                {
                    // A null from the maximum property falls back to the boxed processor count
                    // before unboxing to int.
                    int maxCount = maxCountProperty != null
                        ? (int)(maxCountProperty.GetValue(null, null) ?? SystemInfo.processorCount)
                        : SystemInfo.processorCount;
                    target = Mathf.Max(1, maxCount);
                }
                int maxLimit = maxCountProperty != null ? (int)maxCountProperty.GetValue(null, null) : SystemInfo.processorCount;
                // Requests above the maximum are capped, e.g. 32 with a maximum of 15 gives 15.
                workerCountProperty.SetValue(null, Mathf.Clamp(target, 0, maxLimit), null);
            }
        }
    }
}

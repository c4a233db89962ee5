/*
 * Sets the current process's priority class from a ProcessPriorityMode. Normal, AboveNormal and
 * High map to the matching class, and any other mode leaves the priority unchanged. SetPriority
 * writes only when the class differs, disposes the Process handle, and turns any failure into a
 * logged warning instead of an exception.
 */
using System;
using System.Diagnostics;
using ValheimEngineOptimizer;

namespace ValheimEngineOptimizer.Modules
{
    public static class ProcessPriorityManager
    {
        public static void ApplyPriority(ProcessPriorityMode mode)
        {
            if (mode == ProcessPriorityMode.Normal)
            {
                SetPriority(ProcessPriorityClass.Normal);
                return;
            }

            switch (mode)
            {
                case ProcessPriorityMode.AboveNormal:
                    SetPriority(ProcessPriorityClass.AboveNormal);
                    break;
                case ProcessPriorityMode.High:
                    SetPriority(ProcessPriorityClass.High);
                    break;
            }
        }
        private static void SetPriority(ProcessPriorityClass priorityClass)
        {
            try
            {
                using (Process process = Process.GetCurrentProcess())
                {
                    if (process.PriorityClass != priorityClass)
                        process.PriorityClass = priorityClass;
                }
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning($"[ProcessPriority] Could not change process priority to {priorityClass}: {e.Message}");
            }
        }
    }
}

using UnityEngine;
using HarmonyLib;
using System;

namespace ValheimEngineOptimizer.Modules
{
    /// <summary>
    /// Wraps a delegate as a sliceable task; the delegate gets the remaining frame budget in
    /// milliseconds and returns true once finished.
    /// </summary>
    public class ActionSliceableTask : ISliceableTask
    {
        private readonly Func<float, bool> _action;
        public ActionSliceableTask(Func<float, bool> action) => _action = action;
        public bool Step(float remainingBudgetMs)
        {
            // A null delegate counts as finished, so the scheduler drops it rather than keeping it
            // queued.
            if (_action == null) return true;
            return _action(remainingBudgetMs);
        }
    }

    public static class TaskSchedulerExtensions
    {
        public static void ScheduleTask(Func<float, bool> task)
        {
            // Null tasks are ignored rather than queued.
            if (task == null) return;
            FrameBudgetScheduler.Instance.EnqueueTask(new ActionSliceableTask(task));
        }

        public static void ScheduleTask(ISliceableTask task)
        {
            if (task == null) return;
            FrameBudgetScheduler.Instance.EnqueueTask(task);
        }
    }
}

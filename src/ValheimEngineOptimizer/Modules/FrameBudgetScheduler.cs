using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace ValheimEngineOptimizer.Modules
{
    /// <summary>
    /// FrameBudgetScheduler: A singleton component that orchestrates background cleanups (GC sweeps)
    /// across a small time budget at the end of each frame (LateUpdate).
    /// This prevents massive frame spikes while cleaning up walked-away dynamic pieces.
    /// </summary>
    public class FrameBudgetScheduler : MonoBehaviour
    {
        /// <summary>
        /// Lazily created by Instance; Awake and OnDestroy keep it pointing at the one live
        /// component.
        /// </summary>
        private static FrameBudgetScheduler _instance;
        
        // Safety margin (ms) kept free at the end of the frame so the remaining pipeline
        // (UI draw, input, swap & submit of GPU commands) never gets late.
        private const float SAFETY_MARGIN_MS = 1.5f;

        // Hard ceiling on the time a single frame may consume for sliced background work,
        // whatever the nominal frame is. The scheduler runs in LateUpdate, so this budget
        // comes out of render time that already ran this frame — on a GPU-bound system
        // filling the whole frame here only means the GPU waits. Longer work simply spans
        // a few frames.
        private const float MAX_BUDGET_MS = 2f;

        // Frames slower than this are almost certainly saturated by GPU work (or a stall
        // we caused ourselves); adding CPU work on top delays present() and makes them
        // even slower. Let those frames go by untouched and resume once they recover.
        private const float HEAVY_FRAME_SKIP_MS = 65f;

        // The target frame time follows the active frame limiter automatically — but the
        // value only has to be seen once, so instead of querying the limiter several times
        // per frame in LateUpdate, it is re-read on a slow timer. A limiter change is
        // therefore picked up within a few seconds, which is more than fast enough.
        private const float FRAME_TIME_REFRESH_INTERVAL_S = 2.5f;
        private float _timeSinceFrameTimeRefresh;

        /// <summary>
        /// Processed strictly in order: a task that reports unfinished blocks every task queued
        /// behind it until it completes.
        /// </summary>
        private readonly Queue<ISliceableTask> _taskQueue = new Queue<ISliceableTask>();
        
        // Uses 60 FPS by default (16.67 ms). Follows the active frame limiter.
        private float _targetFrameTimeMs = 16.67f;

        /// <summary>
        /// Retrieves the singleton instance of the scheduler, lazily creating it if necessary.
        /// </summary>
        public static FrameBudgetScheduler Instance
        {
            get
            {
                // Unity's overloaded null check, so a destroyed component also counts as missing
                // and a new host object is built.
                if (_instance == null)
                {
                    GameObject schedulerObj = new GameObject("_VPO_FrameBudgetScheduler");
                    UnityEngine.Object.DontDestroyOnLoad(schedulerObj);
                    _instance = schedulerObj.AddComponent<FrameBudgetScheduler>();
                }
                return _instance;
            }
            private set => _instance = value;
        }

        private void Awake()
        {
            // A second scheduler destroys its whole GameObject, not just the component, so only
            // one host survives scene loads.
            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }
            _instance = this;
            DontDestroyOnLoad(gameObject);

            // Seeds the target immediately so the first frames do not run on the 60 FPS default
            // until the 2.5 s refresh fires.
            UpdateTargetFrameTime();
        }

        /// <summary>
        /// Validates and queues a sliceable task.
        /// </summary>
        public void EnqueueTask(ISliceableTask task)
        {
            if (task != null)
            {
                _taskQueue.Enqueue(task);
            }
        }

        /// <summary>
        /// Determines the target frame duration: matches the frame limiter the engine is
        /// capped at. Reads Application.targetFrameRate once.
        /// No target configured (<= 0) → derived from the measured smooth frame time,
        /// adapting to the real framerate instead of assuming 60 FPS.
        /// </summary>
        private void UpdateTargetFrameTime()
        {
            int frameLimit = Application.targetFrameRate;
            // A limit of 30 gives 33.3 ms; the budget is still capped at MAX_BUDGET_MS, so a
            // higher target only matters below 3.5 ms.
            if (frameLimit > 0)
            {
                _targetFrameTimeMs = 1000f / frameLimit;
                return;
            }

            // No explicit frame target: derive one from the measured framerate. The smoothed
            // frame time tracks the real FPS, floored at 1/144 s (6.94 ms) so the scheduler
            // never assumes a target faster than 144 FPS.
            // Example: smoothDeltaTime 0.004 s gives 4 ms, raised to the 6.94 ms floor.
            _targetFrameTimeMs = Mathf.Max(Time.smoothDeltaTime * 1000f, 1000f / 144f);
        }

        /// <summary>
        /// Executes available background slices at the very end of the frame,
        /// respecting a strict millisecond budget.
        /// </summary>
        private void LateUpdate()
        {
            // Keep the target frame time current (cheap: a float accumulation per frame,
            // no per-frame engine queries).
            _timeSinceFrameTimeRefresh += Time.unscaledDeltaTime;
            if (_timeSinceFrameTimeRefresh >= FRAME_TIME_REFRESH_INTERVAL_S)
            {
                _timeSinceFrameTimeRefresh = 0f;
                UpdateTargetFrameTime();
            }

            // Checked before the heavy-frame test so an idle queue costs only the timer
            // accumulation above.
            if (_taskQueue.Count == 0) return;

            // Never add CPU work on top of frames that are already GPU-saturated or
            // already over-budget — it would only delay present() further.
            if (Time.unscaledDeltaTime * 1000f > HEAVY_FRAME_SKIP_MS) return;
            
            // Stopwatch.GetTimestamp() reads the OS monotonic clock.
            long frameStart = Stopwatch.GetTimestamp();
            
            // Estimate total budget remaining for this frame's slices.
            float budgetMs = Mathf.Min(_targetFrameTimeMs - SAFETY_MARGIN_MS, MAX_BUDGET_MS);
            // At 144 FPS the target of 6.94 ms minus 1.5 ms is 5.44, capped to 2 ms; the 0.5 ms
            // floor only applies when the target is at or below 2 ms.
            if (budgetMs <= 0.5f) budgetMs = 0.5f; // minimum allocation

            while (_taskQueue.Count > 0)
            {
                // Elapsed time is re-measured before each task, so several quick tasks can finish
                // within one frame's budget.
                float currentMs = (float)((Stopwatch.GetTimestamp() - frameStart) / (double)Stopwatch.Frequency * 1000.0);
                float remainingBudget = budgetMs - currentMs;
                
                // Graceful exit if budget is exhausted (leaves an 0.2 ms buffer for next check)
                if (remainingBudget <= 0.2f) break;

                ISliceableTask task = _taskQueue.Peek();
                
                // Step the task slice within the remaining frame budget.
                bool isFinished = task.Step(remainingBudget);
                
                if (isFinished)
                {
                    // Only finished tasks leave the queue; a task that throws in Step escapes
                    // LateUpdate and stays at the front to be retried next frame.
                    _taskQueue.Dequeue(); // Job is cleanly finished, remove it.
                }
                else
                {
                    // Task used the full slice and needs more frames
                    // Stays at the front of the queue automatically.
                    break; 
                }
            }
        }

        /// <summary>
        /// Clean up on instance destruction.
        /// </summary>
        private void OnDestroy()
        {
            if (_instance == this)
            {
                // Only the live instance clears the field, so a rejected duplicate being destroyed
                // cannot orphan the real one.
                _instance = null;
            }
        }
    }
}

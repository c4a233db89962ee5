using System;

namespace ValheimEngineOptimizer.Modules
{
    public static class GpuResolutionPolicy
    {
        /// <summary>
        /// Pure resolution step: lowers the scale when GPU time exceeds the frame
        /// budget and the CPU is not the bottleneck, raises it when well under budget.
        /// This policy is testable without Unity,
        /// BepInEx hooks or a GPU-timing backend.
        /// </summary>
        public static float NextScale(double gpuMs,
                                      double cpuWorkMs,
                                      float scale,
                                      float minimum,
                                      int targetFPS)
        {
            // Invalid, non-positive or over-250 ms samples and a non-positive target leave the
            // scale unchanged.
            if (double.IsNaN(gpuMs) || double.IsInfinity(gpuMs) ||
                gpuMs <= 0d || gpuMs > 250d || targetFPS <= 0)
                return scale;

            double budgetMs = 1000d / targetFPS;
            // At 60 FPS (16.7 ms budget) the scale drops 0.05 above 18.7 ms GPU unless CPU work
            // exceeds 1.25x GPU time.
            if (gpuMs > budgetMs * 1.12 && cpuWorkMs <= gpuMs * 1.25)
                return Math.Max(minimum, scale - 0.05f);

            // Raises by 0.05 below 13 ms at 60 FPS, capped at 1; the gap between thresholds
            // prevents oscillation.
            if (gpuMs < budgetMs * 0.78)
                return Math.Min(1f, scale + 0.05f);

            return scale;
        }
    }

}

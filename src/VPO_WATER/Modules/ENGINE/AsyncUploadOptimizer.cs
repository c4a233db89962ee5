/*
 * Sets the background upload buffer size and the per-frame upload time from clamped inputs, then
 * turns on a persistent upload buffer through reflection when the property is available.
 */
using System.Reflection;
using UnityEngine;

namespace VPO_WATER.Modules.ENGINE
{
    public static class AsyncUploadOptimizer
    {
        public static void Apply(int bufferSizeMB, int timeSliceMs)
        {
            // Out-of-range requests are pinned to the bounds: for example, 1024 MB becomes 512 and
            // 4 MB becomes 16.
            QualitySettings.asyncUploadBufferSize = Mathf.Clamp(bufferSizeMB, 16, 512);
            QualitySettings.asyncUploadTimeSlice = Mathf.Clamp(timeSliceMs, 2, 33);
            var prop = typeof(QualitySettings).GetProperty("asyncUploadPersistentBuffer",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            if (prop != null && prop.CanWrite) prop.SetValue(null, true, null);
        }
    }
}

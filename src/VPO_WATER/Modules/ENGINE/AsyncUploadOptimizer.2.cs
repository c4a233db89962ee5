using System.Reflection;
using UnityEngine;
namespace VPO_WATER.Modules.ENGINE {
    public static class AsyncUploadOptimizer {
        // Optymalizuje ładowanie tekstur na GPU w tle
        public static void Apply(int bufferSizeMB, int timeSliceMs) {
            // Inputs outside 16..512 MB are clamped, so 1024 becomes 512 and 0 becomes 16.
            QualitySettings.asyncUploadBufferSize = Mathf.Clamp(bufferSizeMB, 16, 512);
            QualitySettings.asyncUploadTimeSlice = Mathf.Clamp(timeSliceMs, 2, 33);
            // The property is looked up by reflection, so on a Unity build without it nothing is
            // set and no error is raised.
            var prop = typeof(QualitySettings).GetProperty("asyncUploadPersistentBuffer",
                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            if (prop != null && prop.CanWrite) prop.SetValue(null, true, null);
        }
    }
}

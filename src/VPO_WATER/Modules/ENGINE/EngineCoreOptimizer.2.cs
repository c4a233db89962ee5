using System;
using System.Reflection;
using UnityEngine;

namespace VPO_WATER.Modules.ENGINE {
    public static class EngineCoreOptimizer {
        public static void Apply(int bufferMB, int timeSliceMs) {
            // Clamped like the other upload path: a 1 ms slice becomes 2, a 50 ms slice becomes
            // 33.
            QualitySettings.asyncUploadBufferSize = Mathf.Clamp(bufferMB, 16, 512);
            QualitySettings.asyncUploadTimeSlice = Mathf.Clamp(timeSliceMs, 2, 33);
            var prop = typeof(QualitySettings).GetProperty("asyncUploadPersistentBuffer",
                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            if (prop != null && prop.CanWrite) prop.SetValue(null, true, null);
        }

        /// <summary>
        /// Any exception from lookup or assignment is swallowed, so a missing or read-only property
        /// leaves the setting unchanged.
        /// </summary>
        private static void SetStaticProperty(Type type, string propName, object value) {
            try {
                var prop = type.GetProperty(propName, BindingFlags.Static | BindingFlags.Public);
                if (prop != null && prop.CanWrite) prop.SetValue(null, value, null);
            } catch { }
        }
    }
}

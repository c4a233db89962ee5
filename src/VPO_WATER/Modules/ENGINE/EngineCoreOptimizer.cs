/*
 * Applies the same clamped upload settings, then finds the physics type by reflection and lowers
 * its sleep threshold and default solver iteration counts. Each physics property is written on its
 * own, so a missing or failing one leaves the others in place.
 */
using System;
using UnityEngine;

namespace VPO_WATER.Modules.ENGINE
{
    public static class EngineCoreOptimizer
    {
        public static void Apply(int bufferMB, int timeSliceMs)
        {
            QualitySettings.asyncUploadBufferSize = Mathf.Clamp(bufferMB, 16, 512);
            QualitySettings.asyncUploadTimeSlice = Mathf.Clamp(timeSliceMs, 2, 33);
            var prop = typeof(QualitySettings).GetProperty("asyncUploadPersistentBuffer",
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            if (prop != null && prop.CanWrite) prop.SetValue(null, true, null);

            // The physics class is looked up first in its module assembly, then in the single
            // UnityEngine assembly. If neither resolves, physics settings are left untouched.
            var physicsType = Type.GetType("UnityEngine.Physics, UnityEngine.PhysicsModule")
                              ?? Type.GetType("UnityEngine.Physics, UnityEngine");
            if (physicsType != null)
            {
                SetStaticProperty(physicsType, "sleepThreshold", 0.01f);
                SetStaticProperty(physicsType, "defaultSolverIterations", 2);
                SetStaticProperty(physicsType, "defaultSolverVelocityIterations", 1);
            }
        }

        /// <summary>
        /// Writes a public static property only when it exists and is writable, and swallows any
        /// exception the write throws.
        /// </summary>
        private static void SetStaticProperty(Type type, string propName, object value)
        {
            try
            {
                var prop = type.GetProperty(propName,
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                if (prop != null && prop.CanWrite) prop.SetValue(null, value, null);
            }
            catch { }
        }
    }
}

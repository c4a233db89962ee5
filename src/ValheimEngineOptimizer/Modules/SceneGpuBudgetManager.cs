namespace ValheimEngineOptimizer.Modules
{
    using BepInEx.Configuration;
    using System;
    using UnityEngine;

    /// <summary>
    /// GPU budget controller - adjusts render resolution based on actual GPU performance.
    /// </summary>
    public sealed class SceneGpuBudgetManager : MonoBehaviour
    {
        /// <summary>
        /// Values below are published for other code to read; they only change inside Update and
        /// the restore methods.
        /// </summary>
        public static double LastGpuMs { get; private set; }
        public static bool GpuTimingsAvailable { get; private set; }
        public static float CurrentScale { get; private set; } = 1f;

        private readonly FrameTiming[] _timings = new FrameTiming[1];
        private float _nextGpuCheck;
        private float _nextShadowCheck;
        private bool _ownsResolution;
        private bool _ownsShadows;
        private uint _originalResolution;
        private uint _writtenResolution;
        private bool _originalAutomatic;
        private int _screenHeight;
        private int _screenWidth;
        private float _shadowOriginal;
        private float _shadowWritten;
        private int _pointOriginal;
        private int _pointWritten;
        private float _scale = 1f;

        /// <summary>
        /// Runs once per frame: shadows are rechecked each second, resolution every two seconds,
        /// and each setting is handed back when its feature is off or no local player or camera
        /// exists.
        /// </summary>
        private void Update()
        {
            bool active = Player.m_localPlayer != null && Camera.main != null && !Application.isBatchMode;
            if (!active || LargeSceneConfig.ShadowBudget?.Value != true)
                RestoreShadows();
            else if (Time.unscaledTime >= _nextShadowCheck)
            {
                _nextShadowCheck = Time.unscaledTime + 1f;
                if (!_ownsShadows)
                {
                    _shadowOriginal = QualitySettings.shadowDistance;
                    _pointOriginal = LightLod.m_shadowLimit;
                    _ownsShadows = true;
                }
                else
                {
                    // If the current value differs from what was last written, something else
                    // changed it, so that value becomes the new baseline to cap and later restore.
                    if (!QualitySettings.shadowDistance.Equals(_shadowWritten))
                        _shadowOriginal = QualitySettings.shadowDistance;
                    if (LightLod.m_shadowLimit != _pointWritten)
                        _pointOriginal = LightLod.m_shadowLimit;
                }
                _shadowWritten = Math.Min(_shadowOriginal, LargeSceneConfig.ShadowDistance.Value);
                // A negative original limit is replaced by the configured limit outright, since
                // taking the minimum would keep the negative value.
                _pointWritten = _pointOriginal < 0 ? LargeSceneConfig.PointShadowLimit.Value : Math.Min(_pointOriginal, LargeSceneConfig.PointShadowLimit.Value);
                QualitySettings.shadowDistance = _shadowWritten;
                LightLod.m_shadowLimit = _pointWritten;
            }
            if (!active || Time.timeScale <= 0f || LargeSceneConfig.AdaptiveResolution?.Value != true)
            {
                RestoreResolution();
                return;
            }
            // Timings are captured every frame even between checks, so a reading is there when the
            // two-second check comes due.
            FrameTimingManager.CaptureFrameTimings();
            if (Time.unscaledTime < _nextGpuCheck)
                return;
            _nextGpuCheck = Time.unscaledTime + 2f;
            // No timing or a zero GPU time means the platform gives no GPU data; resolution is
            // handed back rather than scaled blind.
            if (FrameTimingManager.GetLatestTimings(1, _timings) == 0 || _timings[0].gpuFrameTime <= 0.0)
            {
                GpuTimingsAvailable = false;
                RestoreResolution();
                return;
            }
            GpuTimingsAvailable = true;
            LastGpuMs = _timings[0].gpuFrameTime;
            // A screen size change, automatic resolution being switched on, or a resolution this
            // code did not write all reset the baseline to the current state with scale 1; a
            // reduced height written here is handed back first, so it never becomes the baseline.
            if (!_ownsResolution || _screenHeight != Screen.height || _screenWidth != Screen.width || UpscaledFrameBuffer.m_autoTargetResolution || UpscaledFrameBuffer.m_targetResolutionVertical != _writtenResolution)
            {
                RestoreResolution();
                _originalResolution = UpscaledFrameBuffer.m_targetResolutionVertical;
                _originalAutomatic = UpscaledFrameBuffer.m_autoTargetResolution;
                _screenHeight = Screen.height;
                _screenWidth = Screen.width;
                _scale = 1f;
                _writtenResolution = _originalResolution;
                _ownsResolution = true;
                // While the game picks the resolution automatically, scaling stays off and the
                // automatic setting is left untouched.
                if (_originalAutomatic)
                    return;
            }
            if (_originalAutomatic)
                return;
            // Present wait is subtracted so time spent blocked on the GPU is not counted as CPU
            // work; the result is clamped at zero.
            double cpuMs = Math.Max(0.0, _timings[0].cpuMainThreadFrameTime - _timings[0].cpuMainThreadPresentWaitTime);
            float nextScale = GpuResolutionPolicy.NextScale(LastGpuMs, cpuMs, _scale, LargeSceneConfig.MinimumRenderScale.Value, LargeSceneConfig.TargetFPS.Value);
            // Changes smaller than 0.001 are ignored so the resolution is not rewritten for noise.
            if (Math.Abs(nextScale - _scale) < 0.001f)
                return;
            // Scaling starts from the smaller of screen height and original target, so 1440 screen
            // and 1080 target at scale 0.75 gives round(1080*0.75/8)*8 = 808.
            int fullHeight = (int)Math.Min((uint)_screenHeight, _originalResolution);
            // Below 240 rows there is nothing to scale down, as 240 is also the floor for the
            // written height.
            if (fullHeight < 240)
                return;
            _scale = nextScale;
            // A scale at or near 1 writes back the exact original instead of a height rounded to a
            // multiple of 8.
            _writtenResolution = (uint)(nextScale >= 0.999f ? (int)_originalResolution : Math.Max(240, (int)Math.Round(fullHeight * nextScale / 8f) * 8));
            UpscaledFrameBuffer.m_autoTargetResolution = false;
            UpscaledFrameBuffer.m_targetResolutionVertical = _writtenResolution;
            CurrentScale = nextScale;
        }

        private void RestoreResolution()
        {
            if (!_ownsResolution)
                return;
            // The original is put back only if the written value is still in place; a value
            // someone else set since is left alone.
            if (UpscaledFrameBuffer.m_targetResolutionVertical == _writtenResolution && !UpscaledFrameBuffer.m_autoTargetResolution)
            {
                UpscaledFrameBuffer.m_targetResolutionVertical = _originalResolution;
                UpscaledFrameBuffer.m_autoTargetResolution = _originalAutomatic;
            }
            _ownsResolution = false;
            CurrentScale = _scale = 1f;
        }

        private void RestoreShadows()
        {
            if (!_ownsShadows)
                return;
            // Each setting is restored only if it still holds the value written here, so later
            // changes from elsewhere survive.
            if (QualitySettings.shadowDistance.Equals(_shadowWritten))
                QualitySettings.shadowDistance = _shadowOriginal;
            if (LightLod.m_shadowLimit == _pointWritten)
                LightLod.m_shadowLimit = _pointOriginal;
            _ownsShadows = false;
        }

        /// <summary>
        /// Giving both settings back on disable keeps the game from staying at reduced shadows or
        /// resolution.
        /// </summary>
        private void OnDisable()
        {
            RestoreResolution();
            RestoreShadows();
        }
    }
}

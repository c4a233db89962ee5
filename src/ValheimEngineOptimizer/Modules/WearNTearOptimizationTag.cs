/*
 * On the owning peer, this component lets a calculation run at most once per two-second window,
 * starting each object's window at a random offset.
 */
using UnityEngine;

namespace ValheimEngineOptimizer.Modules
{
    public class WearNTearOptimizationTag : MonoBehaviour
    {
        private WearNTear _wearNTear;
        private ZNetView _nview;
        private float _lastCalcTime;
        private const float MIN_CALC_INTERVAL = 2.0f;

        private void Awake()
        {
            _wearNTear = GetComponent<WearNTear>();
            _nview = GetComponent<ZNetView>();
            _lastCalcTime = Random.Range(0f, MIN_CALC_INTERVAL);
        }

        public bool ShouldThrottleCalculation()
        {
            // Invalid views and non-owners are never throttled, and a missing ZNetView skips this
            // check.
            if (_nview != null && (!_nview.IsValid() || !_nview.IsOwner()))
            {
                return false;
            }

            float now = Time.time;
            // For example, if the last run was at 10.0, a call at 11.5 is throttled, while a call
            // at 12.0 runs and resets the timestamp.
            if (now - _lastCalcTime < MIN_CALC_INTERVAL)
            {
                return true;
            }

            _lastCalcTime = now;
            return false;
        }
    }
}

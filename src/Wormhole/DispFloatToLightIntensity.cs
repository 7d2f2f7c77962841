/*
 * Writes a float to a light's intensity after raising negatives to 0, and can restore the
 * intensity recorded before the first change. Awake resolves the light from this object if none is
 * assigned and caches its intensity. Show caches lazily when Awake found no light, and Reset
 * writes the cached value back.
 */
using UnityEngine;

namespace Wormhole
{
    /// <summary>
    /// 把 Show(float) 传入的值钳制到非负后，直接写入目标 Light 组件的 intensity 属性。
    /// Reset() 把灯光强度恢复到首次缓存下来的原始值。
    /// </summary>
    public class DispFloatToLightIntensity : DisplayBase
    {
        [Header("要改变亮度的灯光；为空则取自身上的 Light")]
        public Light targetLight;

        /// <summary>
        /// Read once by CacheOriginalIntensity and never refreshed by later Show calls, so Reset
        /// always returns to that first value.
        /// </summary>
        private float oriValue;
        private bool hasOriValue;

        private void Awake()
        {
            if (targetLight == null)
            {
                targetLight = GetComponent<Light>();
            }
            CacheOriginalIntensity();
        }

        private void CacheOriginalIntensity()
        {
            if (targetLight == null)
            {
                hasOriValue = false;
                return;
            }
            oriValue = targetLight.intensity;
            hasOriValue = true;
        }

        public void Show(float value)
        {
            OnStartShow();
            if (targetLight == null)
            {
                Debug.LogWarning($"{name} 的 DispFloatToLightIntensity 没有可用的 targetLight", this);
                OnEndShow();
                return;
            }
            if (!hasOriValue)
            {
                CacheOriginalIntensity();
            }
            // There is no upper clamp: 3.5 stays 3.5, while -1 becomes 0.
            targetLight.intensity = Mathf.Max(0f, value);
            OnEndShow();
        }

        public override void Reset()
        {
            if (targetLight == null || !hasOriValue)
            {
                return;
            }
            targetLight.intensity = oriValue;
        }
    }
}

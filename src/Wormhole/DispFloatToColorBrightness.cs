/*
 * Dims renderers by scaling each one's cached original RGB by a clamped factor derived from a
 * float. If no renderers are assigned, Awake gathers them from this object and its children. Awake
 * then caches their colors in a parallel array. Show rebuilds that cache if it is missing or its
 * length no longer matches, then applies the factor, and Reset restores the cached colors. The
 * factor always scales the cached color rather than the current one, so repeated Show calls do not
 * compound.
 */
using UnityEngine;

namespace Wormhole
{
    /// <summary>
    /// Show(float) 把值乘以 valueRatio 钳制到 [0,1] 后，用作目标 Renderer 原始颜色的亮度倍率
    /// （R/G/B 都乘同一系数，alpha 保持原值）。Reset() 把材质颜色恢复到首次缓存下来的原始颜色。
    /// 与 DispFloatToAlpha 的区别：这里改的是颜色缩放（变暗/变亮），不是透明度。
    /// </summary>
    public class DispFloatToColorBrightness : DisplayBase
    {
        [Header("要改变亮度的目标 Renderer；为空则自动取自身及子物体上的全部 Renderer")]
        public Renderer[] targetRenderers;

        [Header("输入值映射到亮度的倍率；结果钳制到 [0,1]")]
        public float valueRatio = 1f;

        /// <summary>
        /// Parallel to targetRenderers by index. Null renderers get white here so the slots stay
        /// aligned.
        /// </summary>
        private Color[] oriColors;

        private void Awake()
        {
            if (targetRenderers == null || targetRenderers.Length == 0)
            {
                targetRenderers = GetComponentsInChildren<Renderer>();
            }
            CacheOriginalColors();
        }

        private void CacheOriginalColors()
        {
            if (targetRenderers == null || targetRenderers.Length == 0)
            {
                oriColors = null;
                return;
            }
            oriColors = new Color[targetRenderers.Length];
            for (int i = 0; i < targetRenderers.Length; i++)
            {
                Renderer r = targetRenderers[i];
                oriColors[i] = r != null ? r.material.color : Color.white;
            }
        }

        public void Show(float value)
        {
            OnStartShow();
            if (targetRenderers == null || targetRenderers.Length == 0)
            {
                Debug.LogWarning($"{name} 的 DispFloatToColorBrightness 没有可用的 targetRenderers", this);
                OnEndShow();
                return;
            }
            // Re-caching reads the renderers' current material colors. Those colors become the new
            // baseline for both Show and Reset.
            if (oriColors == null || oriColors.Length != targetRenderers.Length)
            {
                CacheOriginalColors();
                if (oriColors == null)
                {
                    OnEndShow();
                    return;
                }
            }
            // Example: value 0.8 with valueRatio 0.5 gives 0.4, so an original (1, 0.5, 0, 1)
            // becomes (0.4, 0.2, 0, 1). Results above 1 clamp to 1, so the color is only ever
            // darkened or kept.
            float brightness = Mathf.Clamp01(value * valueRatio);
            for (int i = 0; i < targetRenderers.Length; i++)
            {
                Renderer r = targetRenderers[i];
                if (r == null)
                {
                    continue;
                }
                Color o = oriColors[i];
                // Alpha is copied from the cached color, so only RGB changes.
                r.material.color = new Color(o.r * brightness, o.g * brightness, o.b * brightness, o.a);
            }
            OnEndShow();
        }

        public override void Reset()
        {
            if (targetRenderers == null || oriColors == null || targetRenderers.Length != oriColors.Length)
            {
                return;
            }
            for (int i = 0; i < targetRenderers.Length; i++)
            {
                Renderer r = targetRenderers[i];
                if (r != null)
                {
                    r.material.color = oriColors[i];
                }
            }
        }
    }
}

/*
 * Tints one or more renderers with a color sampled from a gradient at a clamped float. If no
 * renderers are assigned, Awake fills the list from this object and its children. Awake then
 * caches each material color by index. Show writes the same sampled color to every non-null
 * renderer, and Reset restores the cached colors by index. The cache is taken only in Awake, so
 * Reset does nothing if the array is later replaced with one of a different length.
 */
using UnityEngine;

namespace Wormhole
{
    /// <summary>
    /// Show(float) 把传入值（钳制到 0~1）在该组件内配置的 Gradient 上取样，作为目标 Renderer 材质颜色。
    /// Reset() 把所有目标 Renderer 的材质颜色恢复到首次缓存下来的原始颜色。
    /// </summary>
    public class DispFloatToColor : DisplayBase
    {
        [Header("要改变颜色的目标 Renderer；为空则自动取自身及子物体上的全部 Renderer")]
        public Renderer[] targetRenderers;

        [Header("按 Show 收到的 0~1 值在 Gradient 上取样赋色")]
        public Gradient gradient;

        /// <summary>
        /// Parallel to targetRenderers by index, so entry i is the original color of renderer i.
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
                // White fills a null slot only to keep the indexes aligned. Reset skips null
                // renderers, so that value is never written.
                oriColors[i] = r != null ? r.material.color : Color.white;
            }
        }

        public void Show(float _value)
        {
            OnStartShow();
            if (targetRenderers == null || targetRenderers.Length == 0)
            {
                Debug.LogWarning($"{name} 的 DispFloatToColor 没有可用的 targetRenderers", this);
                OnEndShow();
                return;
            }
            if (gradient == null)
            {
                Debug.LogWarning($"{name} 的 DispFloatToColor.gradient 未配置", this);
                OnEndShow();
                return;
            }
            // Example: 0.5 samples the gradient's midpoint. A value of 2 samples its end, and -1
            // samples its start.
            Color result = gradient.Evaluate(Mathf.Clamp01(_value));
            for (int i = 0; i < targetRenderers.Length; i++)
            {
                Renderer r = targetRenderers[i];
                if (r != null)
                {
                    r.material.color = result;
                }
            }
            OnEndShow();
        }

        public override void Reset()
        {
            // A length mismatch means index pairing no longer holds, so nothing is restored.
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

/*
 * Drives the alpha of one renderer's material color from a float while keeping the RGB from the
 * color cached first. Awake resolves the renderer and caches its color. Show caches lazily if
 * Awake found no renderer, then writes the clamped alpha. Reset writes the cached color back, so
 * it has an effect only once a cache exists.
 */
using UnityEngine;

namespace Wormhole
{
    /// <summary>
    /// Show(float) 把传入值钳制到 0~1 后作为 Renderer 材质颜色的 alpha（RGB 取原始颜色）。
    /// value=0 完全透明，value=1 完全不透明。
    /// Reset() 把材质颜色恢复到首次缓存下来的原始颜色。
    /// </summary>
    public class DispFloatToAlpha : DisplayBase
    {
        [Header("要改变透明度的目标 Renderer；为空则取自身上的 Renderer")]
        public Renderer targetRenderer;

        /// <summary>
        /// Color read once by CacheOriginalColor. Its RGB is reused by every Show, and the whole
        /// color is written back by Reset.
        /// </summary>
        private Color oriColor;
        private bool hasOriColor;

        private void Awake()
        {
            if (targetRenderer == null)
            {
                targetRenderer = GetComponent<Renderer>();
            }
            CacheOriginalColor();
        }

        private void CacheOriginalColor()
        {
            if (targetRenderer == null)
            {
                hasOriColor = false;
                return;
            }
            oriColor = targetRenderer.material.color;
            hasOriColor = true;
        }

        public void Show(float value)
        {
            OnStartShow();
            if (targetRenderer == null)
            {
                Debug.LogWarning($"{name} 的 DispFloatToAlpha 没有可用的 targetRenderer", this);
                OnEndShow();
                return;
            }
            // Covers a renderer assigned after Awake found none. Once the color is cached, Show
            // never re-reads the material, so the RGB stays fixed across calls.
            if (!hasOriColor)
            {
                CacheOriginalColor();
            }
            // Example: 1.4 becomes alpha 1, -0.2 becomes 0, and 0.35 stays 0.35.
            float alpha = Mathf.Clamp01(value);
            targetRenderer.material.color = new Color(oriColor.r, oriColor.g, oriColor.b, alpha);
            OnEndShow();
        }

        public override void Reset()
        {
            if (targetRenderer == null || !hasOriColor)
            {
                return;
            }
            targetRenderer.material.color = oriColor;
        }
    }
}

/*
 * Colors a row of renderers from a comma-separated list of numbers. Each token is parsed with
 * invariant culture, scaled by normalizationRatio, clamped to 0..1 and sampled on the gradient.
 * averageToTarget chooses how the values and renderers are paired when their counts differ. Awake
 * picks the renderers and caches their starting material colors, which Reset writes back.
 */
using System.Globalization;
using UnityEngine;

namespace Wormhole
{
    /// <summary>
    /// 游戏对象按顺序对应字符串中的数值序列，
    /// 每个 float 按映射比率归一化到 0~1 后
    /// 丢给 <see cref="Gradient"/> 取样，
    /// 作为材质颜色赋予对应 Renderer。
    /// 字符串格式示例："0,1,2,3,4,5,6,7,8"（分割符支持英文逗号与全角逗号）
    /// 适合需要把 0~N 映射到 0~1 的场景。
    /// </summary>
    public class DispFloatsStringToColorArray : DisplayBase
    {
        [Header("要改变颜色的目标 Renderer；为空则自动取自身及子物体上的全部 Renderer")]
        public Renderer[] targetRenderers;        // 要改变颜色的 Renderer 列表

        [Header("输入数量与 Renderer 数量不一致时：勾选则头对头、尾对尾，中间均匀取样；不勾选则按顺序一一对应，较短一方用完即停")]
        public bool averageToTarget = false;

        [Header("值归一化比率。例如原始范围 0~8 时设为 1/8，使结果落在 0~1，供 Gradient 取样")]
        public float normalizationRatio = 1f;     // 值归一化比率（1/最大值，如 8 -> 1f/8f）

        [Header("按归一化后的 0~1 值在 Gradient 上取样（非按整组数据的 min/max 自动拉伸）")]
        public Gradient gradient;                 // 决定颜色映射的渐变

        /// <summary>
        /// One entry per targetRenderers slot, captured in Awake. A null slot stores Color.white,
        /// which Reset never applies because it skips null renderers.
        /// </summary>
        private Color[] oriColors;

        private void Awake()
        {
            // Falls back to the renderers on this object and its children; the default overload
            // skips inactive children.
            if (targetRenderers == null || targetRenderers.Length == 0)
                targetRenderers = GetComponentsInChildren<Renderer>();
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
                var r = targetRenderers[i];
                // Reading .material gives this renderer its own material instance, so later color
                // writes do not change the shared material asset.
                oriColors[i] = r != null ? r.material.color : Color.white;
            }
        }

        public void Show(string value)
        {
            OnStartShow();

            if (string.IsNullOrWhiteSpace(value))
            {
                Debug.LogWarning(name + " 的 DispFloatsStringToColorArray.Show 收到空字符串", this);
                OnEndShow();
                return;
            }

            if (targetRenderers == null || targetRenderers.Length == 0)
            {
                Debug.LogWarning(name + " 的 DispFloatsStringToColorArray 没有可用的 targetRenderers", this);
                OnEndShow();
                return;
            }

            if (gradient == null)
            {
                Debug.LogWarning(name + " 的 DispFloatsStringToColorArray.gradient 未配置", this);
                OnEndShow();
                return;
            }

            // Splits on both ASCII and full-width commas and drops empty pieces, so "1,,2，3"
            // yields three tokens.
            string[] parts = value.Split(new char[] { ',', '，' }, System.StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
            {
                Debug.LogWarning(name + " 的 DispFloatsStringToColorArray 未能解析出任何数值: " + value, this);
                OnEndShow();
                return;
            }

            // Example with normalizationRatio 1/8: input 4 becomes 0.5, input 10 becomes 1.25 and
            // is clamped to 1, and input -2 is clamped to 0.
            float[] values = new float[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                string token = parts[i].Trim();
                // Invariant culture makes '.' the decimal separator on every machine. A token that
                // fails to parse counts as 0 after a warning, which keeps the later values at
                // their own index.
                if (!float.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
                {
                    Debug.LogWarning(name + " 的 DispFloatsStringToColorArray 第 " + i + " 个参数解析失败，按 0 处理: \"" + token + "\"", this);
                    v = 0f;
                }
                // 归一化后 clamp 到 [0,1]
                values[i] = Mathf.Clamp01(v * normalizationRatio);
            }

            int targetCount = targetRenderers.Length;
            int valueCount = values.Length;

            if (averageToTarget)
            {
                // 头对头、尾对尾：把 [0, valueCount-1] 均匀投射到各个 Renderer 的下标上
                float step = targetCount > 1 ? (float)(valueCount - 1) / (targetCount - 1) : 0f;
                for (int i = 0; i < targetCount; i++)
                {
                    Renderer r = targetRenderers[i];
                    if (r == null)
                        continue;
                    // Example: 9 values on 5 renderers gives a step of 2, so the renderers sample
                    // indices 0, 2, 4, 6 and 8. With a single renderer the step is 0, and it takes
                    // the first value.
                    int sampleIndex = Mathf.Clamp(Mathf.RoundToInt(step * i), 0, valueCount - 1);
                    r.material.color = gradient.Evaluate(values[sampleIndex]);
                }
            }
            else
            {
                // Values or renderers beyond the shorter count are left untouched.
                int n = Mathf.Min(targetCount, valueCount);
                for (int i = 0; i < n; i++)
                {
                    Renderer r = targetRenderers[i];
                    if (r == null)
                        continue;
                    r.material.color = gradient.Evaluate(values[i]);
                }
            }

            OnEndShow();
        }

        /// <summary>
        /// 致盲复位：按 Awake 时缓存的颜色还原所有 Renderer 的材质颜色。
        /// </summary>
        public override void Reset()
        {
            // Restores nothing if targetRenderers now has a different length than at Awake,
            // because the cached colors are matched by index.
            if (targetRenderers == null || oriColors == null || targetRenderers.Length != oriColors.Length)
                return;
            for (int i = 0; i < targetRenderers.Length; i++)
            {
                var r = targetRenderers[i];
                if (r != null)
                    r.material.color = oriColors[i];
            }
        }
    }
}

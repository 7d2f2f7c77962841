/*
 * Changes the transparency of this object's Renderer material from a JSON number. Awake validates
 * the data range, precomputes the slope, finds the Renderer and remembers the material's original
 * colour. Each DriveStatus call maps the value onto targetMinMax and writes it as the alpha of
 * that colour, leaving red, green and blue unchanged.
 */
using Wormhole;

using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Video;
using DG.Tweening;
using TFFrame.Networking;
using SimpleJSON;

namespace SpacePlayer
{
    [RequireComponent(typeof(Renderer))]
    public class CommonFloatDriveAlpha : BaseDatumDriver
    {
        float value;
        /// <summary>
        /// 原始浮点型数值的区间范围，在改范围内的数适应与RenderComponent改变材质的透明度的映射
        /// </summary>
        
        public Vector2 datumMinMax;
        /// <summary>
        /// 材质Alpha的变化范围，myDatum最小值和最大值对应的最小值和最大值
        /// </summary>
        [Header("材质Alpha的变化范围，myDatum最小值和最大值对应的最小值和最大值")]
        public Vector2 targetMinMax;
        /// <summary>
        /// 原始数据值变化与透明度物理属性变化的比例对应值
        /// </summary>
        float distributeK;
        /// <summary>
        /// 标识前设置的数据的区间范围是否是有效的
        /// </summary>
        bool minMaxIsEffect;
        /// <summary>
        /// 原始数据与目标坐标值变化的对应关系，支持线性和对数分布
        /// </summary>
        [Header("原始数据与目标坐标值变化的对应关系，支持线性和对数分布")]
        public DistributionType distributionType;

        /// <summary>
        /// 要改变透明度的目标渲染组件
        /// </summary>
        [Header("要改变透明度的目标渲染组件")]
        Renderer targetRenderer;
        /// <summary>
        /// 物体材质的原始颜色
        /// </summary>
        Color oriColor;
        /// <summary>
        /// Validation comes first. With an invalid range Awake returns before the Renderer is
        /// fetched, and DriveStatus then returns too, so the material is never touched.
        /// </summary>
        private void Awake()
        {
            AreaIsEffective();
            if (!minMaxIsEffect)
            {
                return;
            }
            switch (distributionType)
            {               
                // This distribution type is treated as linear after an error is logged.
                case DistributionType.Exponential10:
                    {
                        Debug.LogError("数据驱动不支持对数分布，自动按线性分布处理");
                        distributeK = (1.0f * (targetMinMax.y - targetMinMax.x) / (datumMinMax.y - datumMinMax.x));
                    }
                    break;

                case DistributionType.Logarrithmic:
                    {
                        // Log example: data 1..100 onto alpha 0..1 gives 1 / 2 = 0.5 alpha per
                        // factor of ten.
                        distributeK = (1.0f * (targetMinMax.y - targetMinMax.x) / Mathf.Log10(datumMinMax.y / datumMinMax.x));
                    }
                    break;
                default:
                    {
                        // Linear example: data 0..100 onto alpha 0..1 gives a slope of 0.01.
                        distributeK = (1.0f * (targetMinMax.y - targetMinMax.x) / (datumMinMax.y - datumMinMax.x));
                    }
                    break;
            }

            if (targetRenderer == null)
            {
                targetRenderer = GetComponent<Renderer>();
            }
            // Reading Renderer.material gives this renderer its own material instance in Unity, so
            // changes affect only this object. The RGB captured here is reused on every later
            // update.
            oriColor = targetRenderer.material.color;

        }

        /// <summary>
        /// 分析设置的数据的区间范围是否是有效的
        /// </summary>
        private void AreaIsEffective()
        {
            if (distributionType == DistributionType.Logarrithmic)//当distributionType为Logarrithmic的情况下
            {
                // The logarithmic mapping needs non-zero bounds.
                if (datumMinMax.x == 0 || datumMinMax.y == 0)
                {
                    minMaxIsEffect = false;
                    Debug.LogError(this.transform.name + "数据无效，对数分布的情况下数据区间的最小值和最大值都不能为0");
                    return;
                }
            }
            // A zero-width data range is rejected.
            if (datumMinMax.x == datumMinMax.y)
            {
                minMaxIsEffect = false;
                Debug.LogError(this.transform.name + "数据无效，需要区间值的数据显示组件不允许源数据的取值区间为一个点，即datumMinMax .x 和 datumMinMax.y不能相等");
                return;
            }
            minMaxIsEffect = true;
        }

        public override void DriveStatus()
        {
            if (!minMaxIsEffect)
            {
                return;
            }
            value = valueNode.AsFloat;
            float colorTemp;
            if (distributionType == DistributionType.Logarrithmic)//当distributionType为Logarrithmic的情况下
            {
                // Log example: a value of 10 gives 0 + log10(10) * 0.5 = 0.5.
                colorTemp = targetMinMax.x + Mathf.Log10(1.0f * value / datumMinMax.x) * distributeK;
            }
            else
            {
                // Linear example: a value of 40 gives 0 + 40 * 0.01 = 0.4. The result is not
                // clamped to 0..1 here.
                colorTemp = targetMinMax.x + (value - datumMinMax.x) * distributeK;
            }
            // Only alpha varies. Whether the change is visible depends on the material's shader
            // supporting transparency.
            targetRenderer.material.color = new Color(oriColor.r, oriColor.g, oriColor.b, colorTemp);
        }
    }
}

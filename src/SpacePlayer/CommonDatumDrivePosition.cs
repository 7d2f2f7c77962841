/*
 * Moves this object along one local axis in proportion to a JSON number. The structure matches the
 * other numeric drivers: Awake validates datumMinMax and stores a linear or logarithmic slope, and
 * DriveStatus converts the current value into a coordinate on targetMinMax. Only one component of
 * localPosition is replaced per call.
 */
using System;
using Wormhole;

using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Video;
using DG.Tweening;
using TFFrame.Networking;
using SimpleJSON;

namespace SpacePlayer
{
    /// <summary>
    /// 数据驱动组件-以浮点型数据为驱动改变位置
    /// </summary>
    [Serializable]
    public class CommonDatumDrivePosition : BaseDatumDriver
    {
        /// <summary>
        /// 当前数据值
        /// </summary>
        float value;

        /// <summary>
        /// 被位置参考坐标
        /// </summary>
        public AxisType refAxis;

        /// <summary>
        ///  数据变化的区域范围：最小值到最大值
        /// </summary> 
        public Vector2 datumMinMax;

        /// <summary>
        /// 在自身本地refAxis轴上移动的范围，myDatum最小值和最大值对应的最小位置和最大位置
        /// </summary>
        [Header("在自身本地refAxis轴上移动的范围，myDatum最小值和最大值对应的最小位置和最大位置")]
        public Vector2 targetMinMax;

        /// <summary>
        /// 数据变化与视觉变化对应的距离比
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
        /// When validation fails, Awake returns here, distributeK is never set, and every later
        /// DriveStatus call does nothing.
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
                // This type is logged as unsupported and then given the same linear slope as the
                // default branch.
                case DistributionType.Exponential10:
                    {
                        Debug.LogError("数据驱动不支持对数分布，自动按线性分布处理");
                        distributeK = (1.0f * (targetMinMax.y - targetMinMax.x) / (datumMinMax.y - datumMinMax.x));
                    }
                    break;

                case DistributionType.Logarrithmic:
                    {
                        // Log slope example: data 1..1000 mapped to positions 0..3 gives 3 /
                        // log10(1000) = 1 unit per factor of ten.
                        distributeK = (1.0f * (targetMinMax.y - targetMinMax.x) / Mathf.Log10(datumMinMax.y / datumMinMax.x));
                    }
                    break;
                default:
                    {
                        // Linear slope example: data 0..100 mapped to positions -1..1 gives 2 /
                        // 100 = 0.02 per unit of data.
                        distributeK = (1.0f * (targetMinMax.y - targetMinMax.x) / (datumMinMax.y - datumMinMax.x));
                    }
                    break;
            }
            
        }

        /// <summary>
        /// 分析设置的数据的区间范围是否是有效的
        /// </summary>
        private void AreaIsEffective()
        {
            if (distributionType == DistributionType.Logarrithmic)//当distributionType为Logarrithmic的情况下
            {
                // A zero bound is invalid here because the mapping divides by the minimum and
                // takes log10 of the ratios.
                if (datumMinMax.x == 0 || datumMinMax.y == 0)
                {
                    minMaxIsEffect = false;
                    Debug.LogError(this.transform.name + "数据无效，对数分布的情况下数据区间的最小值和最大值都不能为0");
                    return;
                }
            }
            // A single-point range cannot be mapped, since the linear slope would divide by zero.
            if (datumMinMax.x == datumMinMax.y)
            {
                minMaxIsEffect = false;
                Debug.LogError(this.transform.name + "数据无效，需要区间值的数据显示组件不允许源数据的取值区间为一个点，即datumMinMax .x 和 datumMinMax.y不能相等");
                return;
            }
            minMaxIsEffect = true;
        }
       
        /// <summary>
        /// 实施数据驱动
        /// </summary>
        public override void DriveStatus()
        {
            // This guard relies on Awake having run; the flag is only set there.
            if (!minMaxIsEffect)
            {
                return;
            }
            value = valueNode.AsFloat;

            float positionTemp;
            if (distributionType == DistributionType.Logarrithmic)//当distributionType为Logarrithmic的情况下
            {
                // With the log example, a value of 100 gives 0 + log10(100 / 1) * 1 = 2.
                positionTemp = targetMinMax.x + Mathf.Log10(1.0f * value / datumMinMax.x) * distributeK;
            }
            else
            {
                // With the linear example, a value of 75 gives -1 + (75 - 0) * 0.02 = 0.5. Values
                // beyond the data range extrapolate past targetMinMax.
                positionTemp = targetMinMax.x + (value - datumMinMax.x) * distributeK;
            }

            switch (refAxis)
            {
                case AxisType.X:
                    transform.localPosition = new Vector3(positionTemp, transform.localPosition.y, transform.localPosition.z);
                    break;
                case AxisType.Y:
                    transform.localPosition = new Vector3(transform.localPosition.x, positionTemp, transform.localPosition.z);
                    break;
                // Every AxisType value other than X and Y, including Z, moves only the z
                // coordinate.
                default:
                    transform.localPosition = new Vector3(transform.localPosition.x, transform.localPosition.y, positionTemp);              
                    break;
            }
        }
    }
}

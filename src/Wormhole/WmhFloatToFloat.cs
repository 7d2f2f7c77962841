/*
 * Maps a float from an input interval onto an output interval using a linear, exponential,
 * logarithmic or power curve, then forwards the result as a float through a UnityEvent. Initialize
 * must run first: it validates the intervals through AreaIsEffective and precomputes the curve
 * coefficients a and c. StartTransData then only evaluates the curve and drives the event. Each
 * curve is fitted so the input start maps to the output start and the input end maps to the output
 * end, and values outside the input interval can be routed to a separate event instead.
 */
using System;
using UnityEngine;
using UnityEngine.Events;

namespace Wormhole
{
    /// <summary>浮点数转浮点数的数据转换虫洞</summary>
    /// <remarks><para>数据流出的事件的参数首选为Float型数据；</para></remarks>

    public class WmhFloatToFloat : WormHoleBase
    {
        [Header("有效输入值的范围起始和终止值,与startEndOfOutputArea的两个值对应")]
        public Vector2 startEndOfInputArea;           //有效输入值的范围起始和终止值
        [Header("输出值的最小和最大值，startEndOfInputArea的范围起始终止值对应的输出起始终止值")]
        public Vector2 startEndOfOutputArea;          //输出值的最小和最大值，与startEndOfInputArea中的两个值对应
        /// <summary>
        /// Last accepted input, stored only after the range check passes.
        /// </summary>
        private float value;                               //传输的浮点数
        /// <summary>
        /// Curve coefficient set by Initialize; its meaning depends on distributionType, and it
        /// keeps its previous value when the intervals are invalid.
        /// </summary>
        private float a;                                   //运算的a值                               
        private float c;                                   //运算的c值      

        #region 用于映射(Mapping)运算中的一些属性       
        [Header("严格限制在startEndOfInputArea范围内，超出该范围的值不予解析和驱动，false的话，则允许超出范围")]
        public bool limitInInputArea = true;                                  //严格限制在范围内
        /// <summary>
        /// Written only by AreaIsEffective, so it stays false until Initialize runs and any
        /// StartTransData call before that logs an error and returns.
        /// </summary>
        private bool minMaxIsEffect;                           //标记minMax是否有效
        [Header("原始数据与目标坐标值变化的对应关系：线性、指数和对数分布")]
        public DistributionType distributionType;             //原始数据与目标坐标值变化的对应关系
        #endregion

        #region 驱动事件
        [Header("【方法参数必须是float值】输出的float值直接驱动的目标事件")]
        public UnityEvent drivingEventByFloatOut;         //虫洞转化完成后输出的浮点数直接驱动的事件
        [Header("输入值不在startEndOfInputArea指定范围内时触发的事件")]
        public UnityEvent drivingEventWhenWrongFloatIn;     //输入值不在指定范围内时触发的事件
        private bool haveDriven;                            //标记输出事件是否已驱动
        #endregion

        public override void Initialize()
        {
            // Validation runs first; on invalid intervals the method returns before touching a and
            // c.
            AreaIsEffective();
            if (!minMaxIsEffect)
                return;
            switch (distributionType)
            {
                case DistributionType.Exp10:
                    // Fits data = c * 10^(a*v): a is the log of the output ratio over the input
                    // span, and c scales the curve through (input.x, output.x). Example: input
                    // [0,2] and output [1,100] give a = log10(100)/2 = 1 and c = 1/10^0 = 1, so v
                    // = 1 gives 10 and v = 2 gives 100. The output ends must share a sign for the
                    // logarithm of their ratio to be defined.
                    a = Mathf.Log10(startEndOfOutputArea.y / startEndOfOutputArea.x) / (startEndOfInputArea.y - startEndOfInputArea.x);
                    c = startEndOfOutputArea.x / Mathf.Pow(10, Mathf.Log10(startEndOfOutputArea.y / startEndOfOutputArea.x) / (startEndOfInputArea.y - startEndOfInputArea.x) * startEndOfInputArea.x);
                    break;
                case DistributionType.Exp2:
                    // Same fit as Exp10 with base 2.
                    a = Mathf.Log(startEndOfOutputArea.y / startEndOfOutputArea.x, 2) / (startEndOfInputArea.y - startEndOfInputArea.x);
                    c = startEndOfOutputArea.x / Mathf.Pow(2, Mathf.Log(startEndOfOutputArea.y / startEndOfOutputArea.x, 2) / (startEndOfInputArea.y - startEndOfInputArea.x) * startEndOfInputArea.x);
                    break;
                case DistributionType.ExpE:
                    // Same fit as Exp10 with base e.
                    a = Mathf.Log(startEndOfOutputArea.y / startEndOfOutputArea.x) / (startEndOfInputArea.y - startEndOfInputArea.x);
                    c = startEndOfOutputArea.x / Mathf.Exp(Mathf.Log(startEndOfOutputArea.y / startEndOfOutputArea.x) / (startEndOfInputArea.y - startEndOfInputArea.x) * startEndOfInputArea.x);
                    break;
                case DistributionType.Log10:
                    // Fits data = c * log10(a*v), solved so both interval ends match. Example:
                    // input [1,100] and output [0,10] give a = 10^((0*2 - 10*0)/10) = 1 and c =
                    // 10/(2-0) = 5, so v = 10 gives 5 and v = 100 gives 10.
                    a = Mathf.Pow(10, (startEndOfOutputArea.x * Mathf.Log10(startEndOfInputArea.y) - startEndOfOutputArea.y * Mathf.Log10(startEndOfInputArea.x)) / (startEndOfOutputArea.y - startEndOfOutputArea.x));
                    c = (startEndOfOutputArea.y - startEndOfOutputArea.x) / (Mathf.Log10(startEndOfInputArea.y) - Mathf.Log10(startEndOfInputArea.x));
                    break;
                case DistributionType.Log2:
                    // Same fit as Log10 with base 2.
                    a = Mathf.Pow(2, (startEndOfOutputArea.x * Mathf.Log(startEndOfInputArea.y, 2) - startEndOfOutputArea.y * Mathf.Log(startEndOfInputArea.x, 2)) / (startEndOfOutputArea.y - startEndOfOutputArea.x));
                    c = (startEndOfOutputArea.y - startEndOfOutputArea.x) / (Mathf.Log(startEndOfInputArea.y, 2) - Mathf.Log(startEndOfInputArea.x, 2));
                    break;
                case DistributionType.Ln:
                    // Same fit as Log10 with base e.
                    a = Mathf.Exp((startEndOfOutputArea.x * Mathf.Log(startEndOfInputArea.y) - startEndOfOutputArea.y * Mathf.Log(startEndOfInputArea.x)) / (startEndOfOutputArea.y - startEndOfOutputArea.x));
                    c = (startEndOfOutputArea.y - startEndOfOutputArea.x) / (Mathf.Log(startEndOfInputArea.y) - Mathf.Log(startEndOfInputArea.x));
                    break;
                case DistributionType.Power:
                    // Fits data = c * v^a, with the exponent computed in double and cast back.
                    // Example: input [1,4] and output [1,16] give a = ln16/ln4 = 2 and c = 1/1^2 =
                    // 1, so v = 3 gives 9.
                    a = (float)(Math.Log((double)(startEndOfOutputArea.y / startEndOfOutputArea.x)) / Math.Log((double)(startEndOfInputArea.y / startEndOfInputArea.x)));
                    c = startEndOfOutputArea.x / Mathf.Pow(startEndOfInputArea.x, a);
                    break;
                default:
                    // The slope is the ratio of the spans and the offset is the output start.
                    // Example: input [0,10] and output [0,100] give a = 10 and c = 0, so v = 5
                    // gives 50.
                    a = (startEndOfOutputArea.y - startEndOfOutputArea.x) / (startEndOfInputArea.y - startEndOfInputArea.x);
                    c = startEndOfOutputArea.x;
                    break;
            }
        }

        /// <summary>开始输出"浮点型转浮点型"的传输</summary>
        /// <param name="_value">传输的浮点值</param>
        public void StartTransData(float _value)
        {
            if (!minMaxIsEffect)
            {
                Debug.LogError(transform.name + "物体的WmhFloatToFloat脚本的输入/输出区间无效，无法转换");
                return;
            }
            // This check treats startEndOfInputArea.x as the lower end, so with a reversed
            // interval no value passes. Rejected values fire only the wrong-input event and never
            // reach OnStartTransData.
            if (limitInInputArea == true)
            {
                if (_value < startEndOfInputArea.x || _value > startEndOfInputArea.y)
                {
                    drivingEventWhenWrongFloatIn?.Invoke();
                    return;
                }
            }
            OnStartTransData();
            value = _value;
            float data;
            switch (distributionType)
            {
                case DistributionType.Log10:
                    data = Mathf.Log10(a * value) * c;
                    break;
                case DistributionType.Log2:
                    data = Mathf.Log(a * value, 2) * c;
                    break;
                case DistributionType.Ln:
                    data = Mathf.Log(a * value) * c;
                    break;
                case DistributionType.Exp10:
                    data = c * Mathf.Pow(10, a * value);
                    break;
                case DistributionType.Exp2:
                    data = c * Mathf.Pow(2, a * value);
                    break;
                case DistributionType.ExpE:
                    data = c * Mathf.Exp(a * value);
                    break;
                case DistributionType.Power:
                    data = c * Mathf.Pow(value, a);
                    break;
                default:
                    // Only the linear case measures from the input start, which is why its c is
                    // simply the output start.
                    data = a * (value - startEndOfInputArea.x) + c;
                    break;
            }
            // The output event fires only when the base's haveDataIn flag is also set; haveDriven
            // receives the drive result.
            haveResultData = true;
            if (haveDataIn && haveResultData)
            {
                DriveEventWithFloat(drivingEventByFloatOut, data, out haveDriven);
            }
        }


        /// <summary>检测范围区间的数据是否有效</summary>
        private void AreaIsEffective()
        {
            // Logarithmic curves take the log of both input ends in Initialize, so a zero end is
            // rejected here first.
            if (distributionType == DistributionType.Log10 || distributionType == DistributionType.Log2 || DistributionType.Ln == distributionType)
            {
                if (startEndOfInputArea.x == 0 || startEndOfInputArea.y == 0)
                {
                    minMaxIsEffect = false;
                    Debug.LogError(transform.name + "数据无效，对数分布的情况下数据区间的最小值和最大值都不能为0");
                    return;
                }
            }

            // Equal ends make the quantity each curve divides by zero: the input span, or the log
            // of the input ratio or difference.
            if (startEndOfInputArea.x == startEndOfInputArea.y)
            {
                minMaxIsEffect = false;
                Debug.LogError(transform.name + "数据无效，需要区间值的数据显示组件不允许源数据的取值区间为一个点，即inputMinMax .x 和 inputMinMax.y不能相等");
                return;
            }
            minMaxIsEffect = true;
        }
    }
}

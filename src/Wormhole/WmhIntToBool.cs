/*
 * Converts an int to a bool by comparing it with a fixed threshold under the chosen operator, and
 * forwards the bool through drivingEventByBoolOut.
 */
using UnityEngine;
using UnityEngine.Events;

namespace Wormhole
{
    /// <summary>整型转布尔的虫洞</summary>
    public class WmhIntToBool : WormHoleBase
    {
        /// <summary>
        /// The input is always the left operand, so Greater means input &gt; threshold.
        /// </summary>
        [Header("转换时和阈值比较的类型，等于、不等于、大于、小于、大于等于、小于等于")]
        public NumberCompareType compareThresholdType;         //比较的类型，触发事件的条件与阈值的比较关系
        [Header("用于数值转布尔做比较的阈值")]
        public int threshold;                                   //用于数值转布尔做比较的阈值
        private bool value;                                     //传输的布尔值

        #region 驱动事件
        [Header("【参数必须是bool类型】转换成Bool值后，以该布尔值（bool）为参数的事件")]
        public UnityEvent drivingEventByBoolOut;         //转换后输出的布尔值直接驱动的事件
        #endregion

        /// <summary> 开始转换整型为布尔类型并输出的传输方法</summary>
        /// <param name="_value"></param>
        public void StartTransData(int _value)
        {
            OnStartTransData();

            // Example with threshold 5 and input 5: Greater yields false, GreaterEqual yields true
            // and NotEqual yields false.
            switch (compareThresholdType)
            {
                case NumberCompareType.Equal:
                    if (_value == threshold)
                        value = true;
                    else
                        value = false;
                    break;
                case NumberCompareType.NotEqual:
                    if (_value != threshold)
                        value = true;
                    else
                        value = false;
                    break;
                case NumberCompareType.Greater:
                    if (_value > threshold)
                        value = true;
                    else
                        value = false;
                    break;
                case NumberCompareType.Lesser:
                    if (_value < threshold)
                        value = true;
                    else
                        value = false;
                    break;
                case NumberCompareType.GreaterEqual:
                    if (_value >= threshold)
                        value = true;
                    else
                        value = false;
                    break;
                case NumberCompareType.LesserEqual:
                    if (_value <= threshold)
                        value = true;
                    else
                        value = false;
                    break;
                // Any enum value not listed above falls back to the Equal comparison.
                default:
                    if (_value == threshold)
                        value = true;
                    else
                        value = false;
                    break;
            }
            // The event is driven for both true and false results, and the drive result is stored
            // in drivenByFirstDatum.
            if (drivingEventByBoolOut != null)
            {
                DriveEventWithBool(drivingEventByBoolOut, value, out drivenByFirstDatum);
            }
        }
    }
}

/*
 * Widens an incoming int to a float and forwards it through drivingEventByOut, storing the drive
 * result in drivenByFirstDatum.
 */
using UnityEngine.Events;

namespace Wormhole
{
    /// <summary>整型转浮点型的虫洞</summary>
    /// <remarks><para>数据流出的事件的参数首选为Float型数据；</para></remarks>

    public class WmhIntToFloat : WormHoleBase
    {
        private float value;                                    //传输的浮点数

        #region 驱动事件
        [UnityEngine.Header("【参数必须是float类型】转换成小数后以该小数（Float）为参数的事件")]
        public UnityEvent drivingEventByOut;               //虫洞转化完成后输出的浮点数直接驱动的事件
        #endregion

        /// <summary>开始输出"整型转浮点型"的传输</summary>
        /// <param name="_value">传输的整型值</param>
        public void StartTransData(int _value)
        {
            OnStartTransData();
            // A float holds integers exactly only up to 2^24, so 16777217 arrives as 16777216.
            value = (float)_value;
            if (drivingEventByOut != null)
            {
                DriveEventWithFloat(drivingEventByOut, value, out drivenByFirstDatum);
            }
        }
    }
}

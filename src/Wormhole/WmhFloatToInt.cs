/*
 * Truncates an incoming float to an int and forwards it through drivingEventByIntOut, storing the
 * drive result in drivenByFirstDatum.
 */
using UnityEngine;
using UnityEngine.Events;

namespace Wormhole
{
    /// <summary>浮点型转整型的虫洞</summary>
    /// <remarks><para>数据流出的事件的参数首选为Int型数据；</para></remarks>

    public class WmhFloatToInt : WormHoleBase
    {
        private int value;                                 //传输的整数

        #region 驱动事件
        [Header("【参数必须是int类型】转换成整数后，以该整数（int）为参数的事件")]
        public UnityEvent drivingEventByIntOut;          //虫洞转化完成后输出的整型数直接驱动的事件
        #endregion

        /// <summary>开始输出"浮点型转整型"的传输</summary>
        /// <param name="_value">传输的浮点值</param>
        public void StartTransData(float _value)
        {
            OnStartTransData();
            // The cast truncates toward zero, so 2.7 becomes 2 and -2.7 becomes -2.
            value = (int)_value;
            if (drivingEventByIntOut != null)
            {
                DriveEventWithInt(drivingEventByIntOut, value, out drivenByFirstDatum);
            }
        }
    }
}

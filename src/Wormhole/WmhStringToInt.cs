/*
 * Parses a given string as an int and drives a UnityEvent with the result.
 */
using UnityEngine;
using UnityEngine.Events;
namespace Wormhole
{
    /// <summary>
    /// 读取给出的字符串并转换成整数，以该整数驱动事件
    /// </summary>
    public class WmhStringToInt : WormHoleBase
    {
        private string value;
        private int resultInt;
        [Header("【参数必须是int类型】转换成整数后以该整数（Int）为参数的事件")]
        public UnityEvent drivingEventByOut;

        /// <summary>
        /// 虫洞信息获取方法，用归类好的数据类型方法驱动事件将跳转数据的方向和流速实体化
        /// </summary>
        /// <param name="_value">要转换的字符串</param>
        public void StartTransData(string _value)
        {
            // Null or empty input returns before OnStartTransData, leaving all state as it was.
            if (string.IsNullOrEmpty(_value))
            {
                Debug.LogWarning(gameObject.GetInstanceID() + "物体" + gameObject.name + "的WmhStringToInt脚本启动传入空字符串，虫洞中断");
                return;
            }
            OnStartTransData();
            value = _value;
            // int.TryParse fails on decimals such as "3.0" and on values outside the int range. In
            // those cases resultInt becomes 0.
            if (int.TryParse(value, out resultInt))
                haveResultData = true;
            else
                Debug.LogError("字符串转换成整数失败");
            // Driven only while haveResultData is true. The drive result goes into
            // drivenByFirstDatum.
            if (drivingEventByOut != null && haveResultData)
            {
                DriveEventWithInt(drivingEventByOut, resultInt, out drivenByFirstDatum);
            }
        }

    }
}

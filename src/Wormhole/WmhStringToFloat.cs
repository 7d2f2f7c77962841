/*
 * Parses a given string as a float and drives a UnityEvent with the result.
 */
using UnityEngine;
using UnityEngine.Events;
namespace Wormhole
{
    /// <summary>
    /// 读取给出的字符串并转换成小数，以该小数驱动事件
    /// </summary>
    public class WmhStringToFloat : WormHoleBase
    {

        private string value;
        private float resultFloat;
        [Header("【参数必须是float类型】转换成小数后以该小数（Float）为参数的事件")]
        public UnityEvent drivingEventByOut;

        /// <summary>
        /// 虫洞信息获取方法，用归类好的数据类型方法驱动事件将跳转数据的方向和流速实体化
        /// </summary>
        /// <param name="_value">要转换的字符串</param>
        public void StartTransData(string _value)
        {
            // Null or empty input is turned away before OnStartTransData, so nothing changes.
            if (string.IsNullOrEmpty(_value))
            {
                Debug.LogWarning(gameObject.GetInstanceID() + "物体" + gameObject.name + "的WmhStringToFloat脚本启动传入空字符串，虫洞中断");
                return;
            }
            OnStartTransData();
            value = _value;
            // This uses the current culture. Under a culture that writes decimals with a comma,
            // "1,5" gives 1.5 and "1.5" may not parse as expected.
            if (float.TryParse(value, out resultFloat))
                haveResultData = true;
            else
                Debug.LogError("字符串转换成小数失败");
            // The event fires only while haveResultData is true. The drive result goes into
            // drivenByFirstDatum.
            if (drivingEventByOut != null && haveResultData)
            {
                DriveEventWithFloat(drivingEventByOut, resultFloat, out drivenByFirstDatum);
            }
        }

    }
}

/*
 * Parses a given string as a bool and drives a UnityEvent with the result.
 */
using UnityEngine;
using UnityEngine.Events;
namespace Wormhole
{
    /// <summary>
    /// 读取给出的字符串并转换成布尔值，以该布尔值驱动事件
    /// </summary>
    public class WmhStringToBool : WormHoleBase
    {

        private string value;
        private bool resultBool;
        [Header("【参数必须是bool类型】转换成布尔值后以该布尔值（Bool）为参数的事件")]
        public UnityEvent drivingEventByOut;

        /// <summary>
        /// 虫洞信息获取方法，用归类好的数据类型方法驱动事件将跳转数据的方向和流速实体化
        /// </summary>
        /// <param name="_value">要转换的字符串</param>
        public void StartTransData(string _value)
        {
            // Null or empty input is rejected before OnStartTransData runs, so such a call leaves
            // the component untouched.
            if (string.IsNullOrEmpty(_value))
            {
                Debug.LogWarning(gameObject.GetInstanceID() + "物体" + gameObject.name + "的WmhStringToBool脚本启动传入空字符串，虫洞中断");
                return;
            }
            OnStartTransData();
            value = _value;
            // bool.TryParse ignores case and surrounding whitespace, so " TRUE " parses to true.
            // On failure it sets resultBool to false.
            if (bool.TryParse(value, out resultBool))
                haveResultData = true;
            else
                Debug.LogError("字符串转换成布尔值失败");
            // The event is driven only while haveResultData is true. The drive result goes into
            // drivenByFirstDatum.
            if (drivingEventByOut != null && haveResultData)
            {
                DriveEventWithBool(drivingEventByOut, resultBool, out drivenByFirstDatum);
            }
        }

    }
}

/*
 * Splits a duration given in seconds into hours, minutes and seconds and drives the int and float
 * events once per StartTransData call, with one overload for float input and one for int input.
 */
using UnityEngine;
using UnityEngine.Events;

namespace Wormhole
{
    /// <summary>
    /// 输入总时长的数据，提供输入的时间信息驱动事件
    /// </summary>
    public class WmhTimeValueToNumbers : WormHoleBase
    {
        [Header("【方法参数必须是int值】小时数字驱动的事件")]
        public UnityEvent drivingEventByHour;
        [Header("【方法参数必须是int值】分钟数字驱动的事件")]
        public UnityEvent drivingEventByMinute;
        [Header("【方法参数必须是int值】秒数字驱动的事件")]
        public UnityEvent drivingEventBySecond;

        [Header("【方法参数必须是float值】小时数字驱动的float类事件")]
        public UnityEvent drivingEventByHourFloat;
        [Header("【方法参数必须是float值】分钟数字驱动的float类事件")]
        public UnityEvent drivingEventByMinuteFloat;
        [Header("【方法参数必须是float值】秒数字驱动的float类事件")]
        public UnityEvent drivingEventBySecondFloat;

        /// <summary>
        /// 开始解析数据并驱动使用
        /// </summary>
        public void StartTransData(float value)
        {
            OnStartTransData();
            haveResultData = true;

            // The cast applies before the division, so the fraction is dropped first: 3725.8
            // becomes 3725, giving 1 hour, 2 minutes and 5 seconds. Hours are not wrapped, so
            // 90000 gives 25.
            if (drivingEventByHour != null) DriveEventWithInt(drivingEventByHour, (int)value / 3600, out drivenByFirstDatum);
            if (drivingEventByMinute != null) DriveEventWithInt(drivingEventByMinute, (int)value % 3600 / 60, out drivenByFirstDatum);
            if (drivingEventBySecond != null) DriveEventWithInt(drivingEventBySecond, (int)value % 60, out drivenByFirstDatum);
            // The float events receive the same whole-number results, widened to float.
            if (drivingEventByHourFloat != null) DriveEventWithFloat(drivingEventByHourFloat, (int)value / 3600, out drivenByFirstDatum);
            if (drivingEventByMinuteFloat != null) DriveEventWithFloat(drivingEventByMinuteFloat, (int)value % 3600 / 60, out drivenByFirstDatum);
            if (drivingEventBySecondFloat != null) DriveEventWithFloat(drivingEventBySecondFloat, (int)value % 60, out drivenByFirstDatum);
        }

        /// <summary>
        /// 开始解析数据并驱动使用
        /// </summary>
        public void StartTransData(int value)
        {
            OnStartTransData();
            haveResultData = true;

            // Integer division truncates toward zero and % keeps the sign of the dividend, so a
            // negative input such as -90 gives 0 hours, -1 minute and -30 seconds.
            if (drivingEventByHour != null) DriveEventWithInt(drivingEventByHour, value / 3600, out drivenByFirstDatum);
            if (drivingEventByMinute != null) DriveEventWithInt(drivingEventByMinute, (value % 3600) / 60, out drivenByFirstDatum);
            if (drivingEventBySecond != null) DriveEventWithInt(drivingEventBySecond, value % 60, out drivenByFirstDatum);

            if (drivingEventByHourFloat != null) DriveEventWithFloat(drivingEventByHourFloat, value / 3600, out drivenByFirstDatum);
            if (drivingEventByMinuteFloat != null) DriveEventWithFloat(drivingEventByMinuteFloat, (value % 3600) / 60, out drivenByFirstDatum);
            if (drivingEventBySecondFloat != null) DriveEventWithFloat(drivingEventBySecondFloat, value % 60, out drivenByFirstDatum);
        }
    }
}

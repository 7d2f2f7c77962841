/*
 * Reads the local system clock and pushes its hour, minute and second into int and float events.
 * StartTransData marks data as available through the base class, and each OnUpdateDrivingEvent
 * call then reads the clock again and drives every assigned event. Initialize calls StartTransData
 * itself when startAtBeginning is set.
 */
using System;
using UnityEngine;
using UnityEngine.Events;

namespace Wormhole
{
    /// <summary>
    /// 获取当前系统日历的时分秒
    /// </summary>
    public class WmhTimeNowToNumbers : WormHoleBase
    {
        [Header("标记是否在开始的时候就直接启动，不勾选的话就配置StartTransData进行交互启动")]
        public bool startAtBeginning;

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

        public override void Initialize()
        {
            base.Initialize();

            if (startAtBeginning)
            {
                StartTransData();
            }
        }

        /// <summary>
        /// 开始解析数据并触发输出操作
        /// </summary>
        public void StartTransData()
        {
            OnStartTransData();
            haveResultData = true;
        }

        protected override void OnUpdateDrivingEvent()
        {
            base.OnUpdateDrivingEvent();

            // DateTime.Now is read separately for each event; hour ranges 0 to 23, minute and
            // second 0 to 59, and the float events receive the same whole numbers.
            if (drivingEventByHour != null) DriveEventWithInt(drivingEventByHour, DateTime.Now.Hour, out transferring);
            if (drivingEventByMinute != null) DriveEventWithInt(drivingEventByMinute, DateTime.Now.Minute, out transferring);
            if (drivingEventBySecond != null) DriveEventWithInt(drivingEventBySecond, DateTime.Now.Second, out transferring);
            if (drivingEventByHourFloat != null) DriveEventWithFloat(drivingEventByHourFloat, DateTime.Now.Hour, out transferring);
            if (drivingEventByMinuteFloat != null) DriveEventWithFloat(drivingEventByMinuteFloat, DateTime.Now.Minute, out transferring);
            if (drivingEventBySecondFloat != null) DriveEventWithFloat(drivingEventBySecondFloat, DateTime.Now.Second, out transferring);
        }
    }
}

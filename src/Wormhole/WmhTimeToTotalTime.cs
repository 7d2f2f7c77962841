/*
 * Measures scaled game time since StartTransData and, on each OnUpdateDrivingEvent call, passes
 * the elapsed seconds to a float event and a truncated copy to an int event. The elapsed value
 * persists between starts, so starting again resumes the count until Reset sets it back to zero.
 */
using UnityEngine;
using UnityEngine.Events;

namespace Wormhole
{
    /// <summary>
    /// 从计时器启动到现在的时间信息变化传递
    /// </summary>
    public class WmhTimeToTotalTime : WormHoleBase
    {
        [Header("标记是否在开始的时候就直接启动，不勾选的话就配置StartTransData进行交互启动")]
        public bool startAtBeginning;

        private float startTime;

        /// <summary>
        /// 经历的总的物理时间，非转换值，单位为秒
        /// </summary>
        private float value;


        [Header("【方法参数必须是float值】秒数字驱动的事件")]
        public UnityEvent drivingEventByTotalFloatSeconds;
        [Header("【方法参数必须是int值】秒数字驱动的事件")]
        public UnityEvent drivingEventByTotalIntSeconds;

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
            // Shifts the start back by the time already counted: with value 5 at Time.time 20,
            // startTime becomes 15 and counting resumes from 5.
            startTime = Time.time - value;
        }

        protected override void OnUpdateDrivingEvent()
        {
            base.OnUpdateDrivingEvent();

            value = Time.time - startTime;

            if (drivingEventByTotalFloatSeconds != null) DriveEventWithFloat(drivingEventByTotalFloatSeconds, value, out transferring);
            // The cast truncates, e.g. 3.9 seconds gives 3.
            if (drivingEventByTotalIntSeconds != null) DriveEventWithInt(drivingEventByTotalIntSeconds, (int)value, out transferring);
        }

        public override void Reset()
        {
            base.Reset();
            value = 0;
        }
    }
}

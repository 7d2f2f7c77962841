/*
 * Reads one int entry from the ParamDictionary singleton by key and passes it to a
 * UnityEvent<int>. It does this once in Initialize when startAtBegin is set and on each
 * StartTransData call. While autoUpdate is on, OnUpdateDrivingEvent also drives it, throttled by
 * updateInterval.
 */
using UnityEngine;
using UnityEngine.Events;

namespace Wormhole
{
    /// <summary>
    /// 本地参数字典取出Int参数出去的虫洞
    /// </summary>
    public class WmhParamDicItemToIntEvent : WormHoleBase
    {
        [Header("要显示的目标参数的键值名称")]
        public string targetParamKey = "";

        [Header("是否在开始时启动")]
        public bool startAtBegin;
        [Header("启动后是否持续主动刷新")]
        public bool autoUpdate;
        /// <summary>
        /// Seconds between automatic re-reads; zero or less drives on every OnUpdateDrivingEvent
        /// call.
        /// </summary>
        [Header("持续主动刷新时间间隔")]
        public float updateInterval = 1.0f;
        /// <summary>
        /// Accumulates Time.deltaTime between automatic drives and is set back to zero after each
        /// one.
        /// </summary>
        private float updateTimer;
        [Header("【方法参数必须是int值】targetParamKey值为Int整数时的事件驱动")]
        public UnityEvent<int> drivingEventByIntOut;

        private bool haveDriven;
        public override void Initialize()
        {
            if (startAtBegin)
            {
                StartTransData();
            }
        }

        public void StartTransData()
        {
            if (ParamDictionary.Instance == null)
            {
                Debug.LogError("ParamDictionary不存在");
                return;
            }
            OnStartTransData();

            // The value is read synchronously, so the event fires immediately whenever haveDataIn
            // is also set.
            haveResultData = true;
            if (haveDataIn && haveResultData)
            {
                DriveEventWithInt(drivingEventByIntOut, ParamDictionary.Instance.GetIntParam(targetParamKey), out haveDriven);
            }
        }

        protected override void OnUpdateDrivingEvent()
        {
            base.OnUpdateDrivingEvent();
            if (autoUpdate)
            {
                if(ParamDictionary.Instance == null) return;
                if (updateInterval > 0)
                {
                    updateTimer += Time.deltaTime;
                    // Example: with updateInterval 1.0 and 0.3 s frames the timer reads 0.3, 0.6,
                    // 0.9, then 1.2. The event fires on the fourth call and the timer restarts at
                    // 0, dropping the extra 0.2 s.
                    if(updateTimer >= updateInterval)
                    {
                        updateTimer = 0;
                        DriveEventWithInt(drivingEventByIntOut, ParamDictionary.Instance.GetIntParam(targetParamKey), out haveDriven);
                    }
                }
                else
                {
                    DriveEventWithInt(drivingEventByIntOut, ParamDictionary.Instance.GetIntParam(targetParamKey), out haveDriven);
                }
            }
        }
    }
}

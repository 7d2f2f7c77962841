/*
 * Reads one string entry from the ParamDictionary singleton by key and passes it to a
 * UnityEvent<string>: once in Initialize when startAtBegin is set, on each StartTransData call,
 * and on every OnUpdateDrivingEvent call while autoUpdate is on.
 */
using UnityEngine;
using UnityEngine.Events;

namespace Wormhole
{
    /// <summary>
    /// 本地参数字典取出String参数出去的虫洞
    /// </summary>
    public class WmhParamDicItemToStringEvent : WormHoleBase
    {
        [Header("要显示的目标参数的键值名称")]
        public string targetParamKey = "";

        [Header("是否在开始时启动")]
        public bool startAtBegin;
        [Header("启动后是否持续主动刷新")]
        public bool autoUpdate;
        [Header("【方法参数必须是string值】targetParamKey值为String字符串时的事件驱动")]
        public UnityEvent<string> drivingEventByStringOut;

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

            // The value is read synchronously, so the event fires here whenever haveDataIn is also
            // set.
            haveResultData = true;
            if (haveDataIn && haveResultData)
            {
                DriveEventWithString(drivingEventByStringOut, ParamDictionary.Instance.GetStringParam(targetParamKey), out haveDriven);
            }
        }

        protected override void OnUpdateDrivingEvent()
        {
            base.OnUpdateDrivingEvent();
            if (autoUpdate)
            {
                if(ParamDictionary.Instance == null) return;
                // Fires on every call with no change check, and the drive outcome is written into
                // transferring rather than haveDriven.
                DriveEventWithString(drivingEventByStringOut, ParamDictionary.Instance.GetStringParam(targetParamKey), out transferring);
            }
        }
    }
}

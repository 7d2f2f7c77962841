/*
 * Reads one float entry from the ParamDictionary singleton by key and passes it to a
 * UnityEvent<float>: once in Initialize when startAtBegin is set, on each StartTransData call, and
 * on every OnUpdateDrivingEvent call while autoUpdate is on.
 */
using UnityEngine;
using UnityEngine.Events;

namespace Wormhole
{
    /// <summary>
    /// 本地参数字典取出Float参数出去的虫洞
    /// </summary>
    public class WmhParamDicItemToFloatEvent : WormHoleBase
    {
        [Header("要显示的目标参数的键值名称")]
        public string targetParamKey = "";

        [Header("是否在开始时启动")]
        public bool startAtBegin;
        [Header("启动后是否持续主动刷新")]
        public bool autoUpdate;
        [Header("【方法参数必须是float值】targetParamKey值为Float小数时的事件驱动")]
        public UnityEvent<float> drivingEventByFloatOut;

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
            // Checked before OnStartTransData, so a missing dictionary returns without touching
            // the base state.
            if (ParamDictionary.Instance == null)
            {
                Debug.LogError("ParamDictionary不存在");
                return;
            }
            OnStartTransData();

            // The value is read synchronously, so haveResultData is set here and the event fires
            // at once whenever haveDataIn is also set.
            haveResultData = true;
            if (haveDataIn && haveResultData)
            {
                DriveEventWithFloat(drivingEventByFloatOut, ParamDictionary.Instance.GetFloatParam(targetParamKey), out haveDriven);
            }
        }

        protected override void OnUpdateDrivingEvent()
        {
            base.OnUpdateDrivingEvent();
            if (autoUpdate)
            {
                if(ParamDictionary.Instance == null) return;
                // No interval or change check is made here, and the drive outcome is written into
                // transferring rather than haveDriven.
                DriveEventWithFloat(drivingEventByFloatOut, ParamDictionary.Instance.GetFloatParam(targetParamKey), out transferring);
            }
        }
    }
}

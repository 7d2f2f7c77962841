/*
 * Reads the text of a legacy InputField, or of a TextMeshPro input field when the legacy one is
 * unset, and forwards it as a string at three moments. The first-datum event fires once when
 * StartTransData runs, the continuous event on each OnUpdateDrivingEvent, and the last-datum event
 * in EndTransData, just before Reset.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Wormhole
{
    /// <summary>输入框转字符串目标函数调用的数据转换虫洞脚本</summary>

    public class WmhInputFieldToStringFunction : WormHoleBase
    {
        /// <summary>
        /// Takes priority: when both fields are assigned, only this one is read.
        /// </summary>
        [Header("启动时要去取字符串的源InputField，优先取这个值")]
        public InputField sourceInputField;              //启动时要取字符串的源InputField
        [Header("启动时要去取字符串的源TMP_InputField，sourceInputField为空的时候去这个值")]
        public TMP_InputField sourceTMP_InputField;      //启动时要取字符串的源TMP_InputField

        #region 驱动事件
        [Header("【参数必须为String】虫洞启动后第一组字符串触发的事件")]
        public UnityEvent drivingEventByFirstDatum;    //驱动目标洞口虫洞启动后第一组字符串事件
        [Header("【参数必须为String】虫洞转换传输的数据自始至终都驱动的事件")]
        public UnityEvent drivingEventAllways;                  //虫洞转换过程持续驱动该虫洞
        [Header("【参数必须为String】虫洞即将关闭前最后一组字符串触发的事件")]
        public UnityEvent drivingEventByLastDatum;     //驱动目标洞口虫洞结束前最后一组字符串事件
        #endregion

        /// <summary>开始输出"字符串"的传输</summary>
        public void StartTransData()
        {
            OnStartTransData();
            haveResultData = true;
            // With neither field assigned the string stays empty, but the source check below skips
            // the event instead of sending that empty string.
            string sourceStr = "";
            if (sourceInputField != null)
            {
                sourceStr = sourceInputField.text;
            }
            else if (sourceTMP_InputField != null)
            {
                sourceStr = sourceTMP_InputField.text;
            }
            // The start event is driven only while drivenByFirstDatum is false, and the drive
            // result is written back into that flag.
            if (!drivenByFirstDatum)
            {
                if (drivingEventByFirstDatum != null)
                {
                    if ((sourceInputField != null) || (sourceTMP_InputField != null))
                    {
                        DriveEventWithString(drivingEventByFirstDatum, sourceStr, out drivenByFirstDatum);
                    }
                }
            }
        }

        protected override void OnUpdateDrivingEvent()
        {
            base.OnUpdateDrivingEvent();
            string sourceStr = "";
            if (sourceInputField != null)
            {
                sourceStr = sourceInputField.text;
            }
            else if (sourceTMP_InputField != null)
            {
                sourceStr = sourceTMP_InputField.text;
            }
            if (drivingEventAllways != null)
            {
                if ((sourceInputField != null) || (sourceTMP_InputField != null))
                {
                    // The drive result is written into transferring on each update.
                    DriveEventWithString(drivingEventAllways, sourceStr, out transferring);
                }
            }
        }

        public override void EndTransData()
        {
            base.EndTransData();
            string sourceStr = "";
            if (sourceInputField != null)
            {
                sourceStr = sourceInputField.text;
            }
            else if (sourceTMP_InputField != null)
            {
                sourceStr = sourceTMP_InputField.text;
            }
            // The closing event uses the same guard, here with drivenByLastDatum.
            if (!drivenByLastDatum)
            {
                if (drivingEventByLastDatum != null)
                {
                    if ((sourceInputField != null) || (sourceTMP_InputField != null))
                    {
                        DriveEventWithString(drivingEventByLastDatum, sourceStr, out drivenByLastDatum);
                    }
                }
            }
            // Reset is called only after the closing event has been driven with the final text.
            Reset();
        }
    }

}

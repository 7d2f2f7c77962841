/*
 * Builds a string by filling a template with values written one at a time into a list of ParamItem
 * slots. A caller first picks the slot to fill with a SetActiveParamItem overload (first unfilled,
 * by index, or by paramID), then calls one of the StartTrans*Data methods, which stores the value
 * as text in that slot. After each write JudgeAndDriveEvent counts the filled slots. It fires the
 * once-only event on the first filled slot, and fires the final event and ends the transfer when
 * every slot is filled. EndTransData clears all fill flags so the list can be reused.
 */
using UnityEngine;
using UnityEngine.Events;
using System.Collections.Generic;
using System;

namespace Wormhole
{
    /// <summary>
    /// 参数字符串生成虫洞
    /// </summary>
    public class WmhParamListToString : WormHoleBase
    {
        /// <summary>
        /// Each {{paramID}} placeholder is replaced by that item's value; placeholders with no
        /// matching item stay in the output unchanged.
        /// </summary>
        [TextArea(5, 15)]
        [Header("输出字符串的模板，所有参数的地方都用{{paramItemID}}替换")]
        public string outStringForm;
        //参数条目
        [Header("参数条目列表")]
        public List<ParamItem> paramItemList;
        /// <summary>
        /// Fires at most once per transfer, guarded by drivenByFirstDatum, carrying the template
        /// with only the slots filled so far.
        /// </summary>
        [Header("【参数必须为String】虫洞参数列表任意一个数据传入后都会驱动一次的事件")]
        public UnityEvent<string> drivingEventOnceByAnyDatum;
        [Header("【参数必须为String】虫洞参数列表全部传入数据后自动驱动或者手动调用EndTransData进行驱动的事件")]
        public UnityEvent<string> drivingEventByLastDatum;
        //当前激活项
        private string curActiveParamItemID;
        /// <summary>
        /// Holds the slot that the next StartTrans*Data call writes into; it is not advanced after
        /// a write, so repeated writes overwrite the same slot.
        /// </summary>
        private ParamItem curActiveParamItem;

        //设置填充项
        public void SetActiveParamItem()
        {
            if (paramItemList == null)
            {
                Debug.LogWarning("[WmhParamListToString] paramItemList 为空");
                return;
            }
            // Cleared first, so an unsuccessful search leaves no slot active and later writes are
            // ignored.
            curActiveParamItem = null;
            curActiveParamItemID = null;
            for (int i = 0, max = paramItemList.Count; i < max; i++)
            {
                if(paramItemList[i] != null && !paramItemList[i].filledValue)
                {
                    curActiveParamItem = paramItemList[i];
                    curActiveParamItemID = curActiveParamItem.paramID;
                    break;
                }
            }
            if (curActiveParamItem == null)
            {
                Debug.LogWarning("[WmhParamListToString] 没有未填充的参数条目可激活");
                return;
            }
            Debug.Log("即将设置" + curActiveParamItem.paramID + "的参数");
        }
        public void SetActiveParamItem(int activeNum)
        {
            if (paramItemList == null)
            {
                Debug.LogWarning("[WmhParamListToString] paramItemList 为空");
                return;
            }
            curActiveParamItem = null;
            curActiveParamItemID = null;
            // Out-of-range indexes, including negatives, leave no slot active instead of throwing.
            if (activeNum < paramItemList.Count && activeNum >= 0)
            {
                curActiveParamItem = paramItemList[activeNum];
                if (curActiveParamItem != null)
                    curActiveParamItemID = curActiveParamItem.paramID;
            }
            if (curActiveParamItem == null)
            {
                Debug.LogWarning("[WmhParamListToString] 指定下标无效或条目为空: " + activeNum);
                return;
            }
            Debug.Log("即将设置" + curActiveParamItem.paramID + "的参数");
        }

        public void SetActiveParamItem(string _id)
        {
            if (paramItemList == null)
            {
                Debug.LogWarning("[WmhParamListToString] paramItemList 为空");
                return;
            }
            // The requested id is kept even when no item matches, but curActiveParamItem stays
            // null, so writes are ignored. When ids repeat, the first match wins.
            curActiveParamItemID = _id;
            curActiveParamItem = null;
            for (int i = 0, max = paramItemList.Count; i < max; i++)
            {
                if (paramItemList[i] != null && paramItemList[i].paramID == curActiveParamItemID)
                {
                    curActiveParamItem = paramItemList[i];
                    break;
                }
            }
            if (curActiveParamItem == null)
            {
                Debug.LogWarning("[WmhParamListToString] 未找到参数条目: " + _id);
                return;
            }
            Debug.Log("即将设置" + curActiveParamItem.paramID + "的参数");
        }

        /// <summary>
        /// 传入Bool参数
        /// </summary>
        public void StartTransBoolData(bool v)
        {
            OnStartTransData();
            haveResultData = true;
            if (curActiveParamItem != null)
            {
                // Setting ParamValue also sets filledValue, which is what JudgeAndDriveEvent
                // counts. An already filled slot is simply overwritten.
                curActiveParamItem.ParamValue = v.ToString();
                Debug.Log("写入" + curActiveParamItem.paramID + "的参数：" + curActiveParamItem.ParamValue);
            }
            // Runs even when no slot is active, so earlier fills can still trigger the events.
            JudgeAndDriveEvent();
        }
        /// <summary>
        /// 传入Int参数
        /// </summary>
        public void StartTransIntData(int v)
        {
            OnStartTransData();
            haveResultData = true;
            if (curActiveParamItem != null)
            {
                curActiveParamItem.ParamValue = v.ToString();
                Debug.Log("写入" + curActiveParamItem.paramID + "的参数：" + curActiveParamItem.ParamValue);
            }
            JudgeAndDriveEvent();
        }
        /// <summary>
        ///  传入Float参数
        /// </summary>
        public void StartTransFloatData(float v)
        {
            OnStartTransData();
            haveResultData = true;
            if (curActiveParamItem != null)
            {
                curActiveParamItem.ParamValue = v.ToString();
                Debug.Log("写入" + curActiveParamItem.paramID + "的参数：" + curActiveParamItem.ParamValue);
            }
            JudgeAndDriveEvent();
        }
        /// <summary>
        /// 传入String参数
        /// </summary>
        public void StartTransStringData(string v)
        {
            OnStartTransData();
            haveResultData = true;
            if (curActiveParamItem != null)
            {
                curActiveParamItem.ParamValue = v.ToString();
                Debug.Log("写入" + curActiveParamItem.paramID + "的参数：" + curActiveParamItem.ParamValue);
            }
            JudgeAndDriveEvent();
        }

        //判断并驱动
        private void JudgeAndDriveEvent()
        {
            if (paramItemList == null)
            {
                return;
            }
            int filledCount = 0;
            for (int i = 0, max = paramItemList.Count; i < max; i++)
            {
                // Null entries count toward paramItemList.Count but never toward filledCount, so a
                // list with a null entry never reaches the all-filled branch here.
                if (paramItemList[i] != null && paramItemList[i].filledValue)
                {
                    filledCount++;
                }
            }
            if (filledCount > 0)
            {
                if (!drivenByFirstDatum)
                {
                    DriveEventWithString(drivingEventOnceByAnyDatum, GenerateResult(), out drivenByFirstDatum);
                }
                // Example: with three slots and two filled, only the once-only event can fire. The
                // third write makes filledCount 3 and fires the final event with the full string.
                if (filledCount == paramItemList.Count && !drivenByLastDatum)
                {
                    if (!drivenByLastDatum && drivingEventByLastDatum != null)
                    {
                        DriveEventWithString(drivingEventByLastDatum, GenerateResult(), out drivenByLastDatum);
                    }
                    // Ends the transfer, which also clears every fill flag, so the next write
                    // starts a fresh round.
                    EndTransData();
                }
            }
        }

        /// <summary>
        /// Replaces each item's placeholder in turn; unfilled items give an empty string. Example:
        /// template "a={{x}},b={{y}}" with only x filled as "1" gives "a=1,b=".
        /// </summary>
        private string GenerateResult()
        {
            string result = outStringForm;
            if (paramItemList == null)
            {
                return result;
            }
            foreach (ParamItem item in paramItemList)
            {
                if (item == null)
                    continue;
                string key = "{{" + item.paramID + "}}";
                string val = item.filledValue ? item.ParamValue : "";
                result = result.Replace(key, val);
            }
            return result;
        }

        /// <summary>
        /// Lets a caller end early: if data arrived but the final event has not fired, it fires now
        /// with the partly filled template.
        /// </summary>
        public override void EndTransData()
        {
            //手动调用时，已有数据传入但尚未驱动最终事件，则以当前结果驱动一次
            if (haveResultData && !drivenByLastDatum)
                DriveEventWithString(drivingEventByLastDatum, GenerateResult(), out drivenByLastDatum);
            base.EndTransData();
            //触发特殊属性，重置参数填充状态
            if (paramItemList != null)
            {
                // Only the flags are reset; stored values remain but GenerateResult treats them as
                // empty until rewritten.
                for (int i = 0, max = paramItemList.Count; i < max; i++)
                {
                    if (paramItemList[i] != null)
                        paramItemList[i].filledValue = false;
                }
            }
            curActiveParamItem = null;
            curActiveParamItemID = null;

            // Called last, after the slot state has been cleared.
            Reset();
        }
    }

    /// <summary>
    /// 参数填充条目
    /// </summary>
    [Serializable]
    public class ParamItem
    {
        [Header("参数ID")]
        public string paramID;
        //是否填充参数
        internal bool filledValue;
        /// <summary>
        /// Written only through ParamValue, whose setter also marks the slot as filled.
        /// </summary>
        private string paramValue;
        //参数值，并且设置了填充标志位
        public string ParamValue
        {
            get { return paramValue; }
            // Internal, so the value is set by the wormhole's write methods and not from other
            // assemblies.
            internal set
            {
                paramValue = value;
                filledValue = true;
            }
        }
    }
}

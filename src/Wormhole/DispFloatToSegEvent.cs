/*
 * Maps a float to the first configured range [start, end) that contains it and fires that range's
 * UnityEvent. Entries are checked in array order, so with overlapping ranges only the earliest
 * match fires, and a value outside every range fires nothing.
 */
using System;
using UnityEngine;
using UnityEngine.Events;

namespace Wormhole
{
    [Serializable]
    public class FloatSegEvent
    {
        [Header("区段起始值，包含")]
        public float dicKeyIncludeStart;

        [Header("区段终止值,不包含")]
        public float dicKeyExcludeEnd;

        [Header("要触发的事件")]
        public UnityEvent targetEvent;
    }

    public class DispFloatToSegEvent : DisplayBase
    {
        [Header("Float 区段 → 事件列表；区间 [起始, 终止)，起始包含、终止不包含")]
        public FloatSegEvent[] segToEventsDictionary;

        private float value;

        public void Show(float _value)
        {
            OnStartShow();

            value = _value;

            if (segToEventsDictionary == null || segToEventsDictionary.Length == 0)
            {
                Debug.LogWarning($"{name} 的 DispFloatToSegEvent.segToEventsDictionary 未配置", this);
                OnEndShow();
                return;
            }
            for (int i = 0; i < segToEventsDictionary.Length; i++)
            {
                FloatSegEvent seg = segToEventsDictionary[i];
                if (seg == null) continue;
                // An empty or reversed range such as [2,2) or [3,1) can never match; it is warned
                // about and skipped on every call.
                if (seg.dicKeyIncludeStart >= seg.dicKeyExcludeEnd)
                {
                    Debug.LogWarning($"{name} 的 DispFloatToSegEvent 第 {i} 个区段无效（起始 >= 终止）: [{seg.dicKeyIncludeStart}, {seg.dicKeyExcludeEnd})", this);
                    continue;
                }
                // Start is inclusive and end exclusive. With [0,1) and [1,2), a value of 1 fires
                // only the second event.
                if (value >= seg.dicKeyIncludeStart && value < seg.dicKeyExcludeEnd)
                {
                    seg.targetEvent?.Invoke();
                    // Stops after the first match so one call fires at most one event.
                    break;
                }
            }

            OnEndShow();
        }
    }
}

/*
 * Fires the UnityEvent of the first entry whose int key equals the input. Entries are scanned in
 * order and null ones are skipped; with duplicate keys only the earliest fires, and no match fires
 * nothing.
 */
using System;
using UnityEngine;
using UnityEngine.Events;

namespace Wormhole
{
    [Serializable]
    public class DicIntEvent
    {
        [Header("匹配的 int 键")]
        public int dicKey;

        [Header("键匹配时触发的事件")]
        public UnityEvent targetEvent;
    }

    public class DispIntToDicIntEvent : DisplayBase
    {
        [Header("int 键 → 事件列表")]
        public DicIntEvent[] intToEventsDictionary;

        public void Show(int value)
        {
            OnStartShow();
            if (intToEventsDictionary == null || intToEventsDictionary.Length == 0)
            {
                Debug.LogWarning($"{name} 的 DispIntToDicIntEvent.intToEventsDictionary 未配置", this);
                OnEndShow();
                return;
            }

            for (int i = 0; i < intToEventsDictionary.Length; i++)
            {
                DicIntEvent d = intToEventsDictionary[i];
                if (d == null) continue;
                // Example: keys 3, 5, 3 and input 3 fire only entry 0, because the loop breaks on
                // the first match.
                if (value == d.dicKey)
                {
                    d.targetEvent?.Invoke();
                    break;
                }
            }

            OnEndShow();
        }
    }
}

/*
 * Turns each boolean into UnityEvents: a level event fires on every call, and an edge event fires
 * only when the value differs from the previous call. Example: the sequence false, true, true,
 * false yields beFalse; then toTrue, beTrue; then beTrue; then toFalse, beFalse. Reset forgets the
 * previous value, so the next call fires no edge.
 */
using UnityEngine;
using UnityEngine.Events;

namespace Wormhole
{
    public class DispBoolToEvent : DisplayBase
    {
        // 记录上一次收到的值，用于检测"false->true"和"true->false"的边沿
        // 首次收到的消息不会误触发边沿事件
        private bool preValue = false;
        private bool hasPreviousValue = false;

        [Header("当前值为 true 时触发（每次调用）")]
        public UnityEvent beTrueEvent;
        [Header("当前值为 false 时触发（每次调用）")]
        public UnityEvent beFalseEvent;
        [Header("由 false 变为 true 时触发（边沿）")]
        public UnityEvent toTrueEvent;
        [Header("由 true 变为 false 时触发（边沿）")]
        public UnityEvent toFalseEvent;

        public void Show(bool value)
        {
            OnStartShow();

            if (value)
            {
                // The edge event is invoked before the level event, so toTrueEvent listeners run
                // ahead of beTrueEvent listeners; the same order holds on the false side.
                if (hasPreviousValue && !preValue)
                    toTrueEvent?.Invoke();
                beTrueEvent?.Invoke();
            }
            else
            {
                if (hasPreviousValue && preValue)
                    toFalseEvent?.Invoke();
                beFalseEvent?.Invoke();
            }

            preValue = value;
            hasPreviousValue = true;

            OnEndShow();
        }

        /// <summary>
        /// 致盲复位：清除上一次的值记录，避免下一次回到该页面时把
        /// 第一次收到的消息误判为"边沿"而触发 toTrueEvent/toFalseEvent。
        /// </summary>
        public override void Reset()
        {
            preValue = false;
            hasPreviousValue = false;
        }
    }
}

/*
 * Runs a UnityEvent once after a delay, keeping at most one timer pending. Both Show overloads go
 * through ScheduleDelayedEvent. That method cancels any pending coroutine before starting a new
 * one, so a later call replaces the earlier timer instead of adding a second firing. OnEndShow
 * runs inside the coroutine after the event fires, or immediately when the component is not
 * active.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Events;

namespace Wormhole
{
    /// <summary>
    /// 接收一个 float 作为延时（秒），到点后触发一次 drivingEvent。
    /// - Show(float seconds) → 以传入值为延时
    /// - Show() 无参 → 使用 delayTime
    /// 在 GameObject 被 disable 时自动取消挂起中的协程。
    /// </summary>
    public class DispFloatToDelayEvent : DisplayBase
    {
        [Header("Show() 无参调用时使用的延时（秒）；Show(float) 则以传入值为延时")]
        public float delayTime = 1f;

        [Header("延时结束后触发的事件")]
        public UnityEvent drivingEvent;

        /// <summary>
        /// Handle of the pending delay. It is null when nothing is scheduled and is cleared both
        /// when the event fires and on cancel.
        /// </summary>
        private Coroutine delayCoroutine;

        public void Show(float delaySeconds)
        {
            ScheduleDelayedEvent(delaySeconds);
        }

        public void Show()
        {
            ScheduleDelayedEvent(delayTime);
        }

        private void ScheduleDelayedEvent(float delaySeconds)
        {
            OnStartShow();
            CancelPending();
            // Coroutines cannot be started on an inactive GameObject, so the request is logged and
            // dropped.
            if (!isActiveAndEnabled)
            {
                Debug.LogWarning($"{name} 的 DispFloatToDelayEvent 未激活，无法启动延时协程", this);
                OnEndShow();
                return;
            }
            // Negative delays are raised to 0, which makes DelayCall skip the wait and fire at
            // once.
            delayCoroutine = StartCoroutine(DelayCall(Mathf.Max(0f, delaySeconds)));
        }

        private IEnumerator DelayCall(float delaySeconds)
        {
            if (delaySeconds > 0f)
            {
                yield return new WaitForSeconds(delaySeconds);
            }
            // The handle is cleared before invoking the event. If a listener calls Show again,
            // CancelPending then finds nothing to stop, and the newly started timer keeps its
            // handle.
            delayCoroutine = null;
            drivingEvent?.Invoke();
            OnEndShow();
        }

        public override void Reset()
        {
            CancelPending();
        }

        private void OnDisable()
        {
            CancelPending();
        }

        private void CancelPending()
        {
            if (delayCoroutine == null)
            {
                return;
            }
            StopCoroutine(delayCoroutine);
            delayCoroutine = null;
        }
    }
}

/*
 * A press-and-hold trigger. It times how long the function button is held and shows progress until
 * targetHoldingDuration is reached, then tells the user to let go. Only a release after that point
 * runs ExecuteTrigger, while the start and end events fire on every press and release.
 */
using UnityEngine;
using UnityEngine.Events;

namespace SpacePlayer
{
    public class CommonHoldableTriggerForDuration : CommonHoldableTrigger
    {
        float startPressTime;
        float pressingDuration;
        [Header("达到按压要求的目标时间长度")]
        public float targetHoldingDuration = 1;

        [Header("开始按压的时候执行的事件")]
        public UnityEvent startPressEvent;

        [Header("结束按压时候执行的事件")]
        public UnityEvent endPressEvent;

        protected override void Awake()
        {
            base.Awake();
        }

        protected override void OnStartDraggingTrigger(Hand hand)
        {
            startPressTime = Time.time;
            pressingDuration = 0;
            if (startPressEvent != null)
            {
                startPressEvent.Invoke();
            }
        }

        protected override void OnHoldingTrigger(Hand hand)
        {
            // Elapsed time rounded to tenths: 0.96 s gives Mathf.RoundToInt(9.6) = 10, so 1.0 s,
            // which already meets a target of 1.
            pressingDuration = Mathf.RoundToInt(10 * (Time.time - startPressTime)) / 10f;
            if (pressingDuration >= targetHoldingDuration)
            {
                ProgressWin.Instance?.CloseWindow(false);
                TipsWinManager.Instance?.ShowTips("操作完成，请松开", 0f);
            }
            else
            {
                ProgressWin.Instance?.ShowProgress(pressingDuration / targetHoldingDuration);
            }
        }

        protected override void OnEndDrag(Hand hand)
        {
            ProgressWin.Instance?.CloseWindow(false);
            if (pressingDuration >= targetHoldingDuration)
            {
                ExecuteTrigger(hand);
            }
            endPressEvent?.Invoke();
        }
    }
}

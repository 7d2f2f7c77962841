/*
 * Runs a single round when the component starts: show and hide objects, play a timeline and fire
 * eventTrigger, then after behaviourTime fire eventAfterBehaviour and an optional callback. Start
 * resolves the duration and calls Execute every time. Execute can be called again later and
 * replaces any wait still running. Update pauses the timeline once behaviourTime has passed, and
 * OnDisable stops both the wait and the timeline.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Events;

namespace SpacePlayer
{
    /// <summary>
    /// 作为Source开始时的行为触发，可以设置开始时显示或隐藏的物件和延时开始的Timeline
    /// </summary>
    public class SpaceSrcStartBehaviour : MonoBehaviour
    {
        private const float MinBehaviourTime = 0.5f;

        [Header("行为时长（秒）。为 0 时由脚本根据 Timeline 起止自动解析；解析后仍不足时按 0.5 秒处理（便于显示/隐藏等瞬时操作）。手动填写时也会钳制到不少于 0.5 秒。")]
        public float behaviourTime = 0;

        [Header("触发后要显示或隐藏的物体")]
        public Transform[] willShowTransforms;

        public Transform[] willHideTransforms;

        [Header("触发后的 Timeline 行为，时间线动画单元：PlayableDirector + 起止时间")]
        public BehaviourTimeLineUnit timelineUnit;

        protected bool isPlayingTimeLine = false;
        protected float startTimeForTimeLine = 0;
        internal float progressForTimeLine = 0;

        [Header("触发时立即执行的事件")]
        public UnityEvent eventTrigger;

        [Header("行为执行完毕（等待 behaviourTime）后触发的事件")]
        public UnityEvent eventAfterBehaviour;


        private bool haveFinished = false;

        internal bool HaveFinished { get { return haveFinished; } }

        private Coroutine runningCoroutine;

        protected void Start()
        {
            ParseBehaviourTime();
            Execute();
        }

        /// <summary>
        /// haveFinished is set only when a wait was still running; the eventAfterBehaviour and
        /// callback of that run then never fire.
        /// </summary>
        protected void OnDisable()
        {
            if (runningCoroutine != null)
            {
                StopCoroutine(runningCoroutine);
                runningCoroutine = null;
                haveFinished = true;
            }

            PauseTimelineIfNeeded();
        }

        /// <summary>
        /// 解析行为时长：优先使用手动填写值（下限 0.5s）；为 0 时用 Timeline 起止时间，
        /// 若仍不足 0.5 秒则按 0.5 秒处理。
        /// </summary>
        protected void ParseBehaviourTime()
        {
            // A non-null timeline always counts here: a range from 0 to 2 seconds gives 2, and one
            // from 2 to 2.2 gives 0.5 after the floor.
            if (behaviourTime != 0)
            {
                behaviourTime = Mathf.Max(MinBehaviourTime, behaviourTime);
                return;
            }

            if (timelineUnit != null)
            {
                float timeLineTime = Mathf.Max(0f, timelineUnit.stopTime - timelineUnit.startTime);
                behaviourTime = Mathf.Max(behaviourTime, timeLineTime);
            }

            behaviourTime = Mathf.Max(MinBehaviourTime, behaviourTime);
        }

        protected void Update()
        {
            if (!isPlayingTimeLine || behaviourTime <= 0 || timelineUnit == null)
            {
                return;
            }

            // Progress is the elapsed share of behaviourTime, clamped to 0..1; at 1 the timeline
            // is paused.
            progressForTimeLine = Mathf.Clamp01((Time.time - startTimeForTimeLine) / behaviourTime);
            if (progressForTimeLine < 1)
            {
                return;
            }

            isPlayingTimeLine = false;
            timelineUnit.Pause();
        }

        /// <summary>
        /// 开始执行一次行为（显示/隐藏物体、播放 Timeline、等待 behaviourTime 后触发事件）。
        /// </summary>
        public virtual void Execute(System.Action doneAction = null)
        {
            // The show, hide, play and trigger steps run before the active check, so they happen
            // even on an inactive object; only the delayed part falls back to FinishImmediate.
            haveFinished = false;

            // A second Execute cancels the earlier wait, whose eventAfterBehaviour and doneAction
            // then never fire.
            StopRunningCoroutine();

            ExecuteShowOrHideObj();
            ExecutePlayAnimation();
            eventTrigger?.Invoke();

            if (!isActiveAndEnabled)
            {
                Debug.LogWarning("[SpaceSrcStartBehaviour] 物体未激活，无法启动等待协程：" + name, this);
                FinishImmediate(doneAction);
                return;
            }

            runningCoroutine = StartCoroutine(ExecuteAfterResponding(doneAction));
        }

        public virtual void Execute()
        {
            Execute(null);
        }

        protected void ExecuteShowOrHideObj()
        {
            if (willShowTransforms != null)
            {
                foreach (Transform willShow in willShowTransforms)
                {
                    willShow?.gameObject.SetActive(true);
                }
            }

            if (willHideTransforms != null)
            {
                foreach (Transform willHide in willHideTransforms)
                {
                    willHide?.gameObject.SetActive(false);
                }
            }
        }

        protected void ExecutePlayAnimation()
        {
            if (timelineUnit == null)
            {
                return;
            }

            timelineUnit.Play();
            isPlayingTimeLine = true;
            startTimeForTimeLine = Time.time;
            progressForTimeLine = 0;
        }

        protected IEnumerator ExecuteAfterResponding(System.Action doneAction = null)
        {
            if (behaviourTime > 0)
            {
                yield return new WaitForSeconds(behaviourTime);
            }
            else
            {
                yield return new WaitForEndOfFrame();
            }

            // HaveFinished is still false while eventAfterBehaviour and doneAction run, and
            // becomes true only after both return.
            yield return null;
            eventAfterBehaviour?.Invoke();
            doneAction?.Invoke();
            haveFinished = true;
            runningCoroutine = null;
        }

        /// <summary>
        /// Fires the completion events at once, without waiting behaviourTime and without pausing
        /// the timeline that was just started.
        /// </summary>
        private void FinishImmediate(System.Action doneAction)
        {
            eventAfterBehaviour?.Invoke();
            if (doneAction != null)
            {
                doneAction();
            }

            haveFinished = true;
        }

        private void StopRunningCoroutine()
        {
            if (runningCoroutine == null)
            {
                return;
            }

            StopCoroutine(runningCoroutine);
            runningCoroutine = null;
        }

        /// <summary>
        /// Pauses only when this component recorded a playing timeline, avoiding a second pause
        /// after Update has already paused it.
        /// </summary>
        private void PauseTimelineIfNeeded()
        {
            if (!isPlayingTimeLine)
            {
                return;
            }

            isPlayingTimeLine = false;
            timelineUnit?.Pause();
        }
    }
}

/*
 * Runs a repeatable round for loopCount rounds or without end: show and hide objects, play a
 * timeline, fire an event, wait behaviourTime, then fire a follow-up event. Execute resets the
 * counters, resolves behaviourTime and starts the ExecuteLoop coroutine, replacing any running
 * one. Stop and OnDisable go through InterruptRunning, which ends the coroutine and pauses a
 * timeline this component started. Update pauses the timeline once behaviourTime has passed since
 * it started. A loopInterval below 0.5 seconds turns the timeline part off.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Events;

namespace SpacePlayer
{
    /// <summary>
    /// 有限次数重复执行行为。
    /// 每次循环都会显示/隐藏物体、播放 Timeline、等待 behaviourTime 后触发事件。
    /// loopCount 为正数时跑满该次数后结束；loopCount ≤ 0 则无限循环，
    /// 需外部调用 Stop() 或禁用物体才会停止。
    /// </summary>
    public class SpaceSrcLoopBehaviour : MonoBehaviour
    {
        /// <summary>
        /// Floor for behaviourTime, and the loopInterval threshold below which the timeline is
        /// skipped.
        /// </summary>
        private const float MinBehaviourTime = 0.5f;

        [Header("行为时长（秒）。为 0 时由脚本根据 Timeline 起止自动解析；解析后仍不足时按 0.5 秒处理。手动填写时也会钳制到不少于 0.5 秒。")]
        public float behaviourTime = 0;

        [Header("循环次数。≤0 表示无限循环，需调用 Stop / 禁用物体才会结束。")]
        public int loopCount = 0;

        [Header("Start 时是否自动开始循环。")]
        public bool playOnStart = false;

        [Header("触发后要显示或隐藏的物体")]
        public Transform[] willShowTransforms;

        public Transform[] willHideTransforms;

        [Header("触发后的 Timeline 行为，时间线动画单元：PlayableDirector + 起止时间")]
        public BehaviourTimeLineUnit timelineUnit;

        protected bool isPlayingTimeLine = false;
        protected float startTimeForTimeLine = 0;
        internal float progressForTimeLine = 0;

        [Header("每一轮触发时立即执行的事件")]
        public UnityEvent eventTrigger;

        [Header("每一轮行为等待 behaviourTime 结束后触发的事件")]
        public UnityEvent eventAfterBehaviour;

        [Header("每一轮行为结束后，再等待多少秒才开始下一轮。≤0 时仅空一帧后继续。若 < MinBehaviourTime(0.5s) 将自动屏蔽 Timeline 时段行为。")]
        public float loopInterval = 1f;

        [Header("全部循环正常结束（有限次数跑完）后触发的事件；手动 Stop 不会触发")]
        public UnityEvent eventAfterAllLoops;

        private bool haveFinished = false;
        internal bool HaveFinished { get { return haveFinished; } }

        private bool isLooping = false;
        internal bool IsLooping { get { return isLooping; } }

        private int completedLoops = 0;
        internal int CompletedLoops { get { return completedLoops; } }

        private Coroutine runningCoroutine;

        /// <summary>
        /// With loopInterval 0.3 this is true, and the timeline is neither played nor counted when
        /// deriving behaviourTime; with the default of 1 it is false.
        /// </summary>
        private bool IsTimelineSuppressedByInterval
        {
            get { return loopInterval < MinBehaviourTime; }
        }

        protected void Start()
        {
            ParseBehaviourTime();
            if (playOnStart)
            {
                Execute();
            }
        }

        /// <summary>
        /// Marks the run finished without firing eventAfterAllLoops or the done callback, so a
        /// disabled object never reports normal completion.
        /// </summary>
        protected void OnDisable()
        {
            InterruptRunning(markFinished: true, invokeAllLoopsComplete: false);
        }

        /// <summary>
        /// 解析行为时长：优先使用手动填写值（下限 0.5s）；为 0 时用 Timeline 起止时间，
        /// 若仍不足 0.5 秒则按 0.5 秒处理。
        /// </summary>
        protected void ParseBehaviourTime()
        {
            // A manual value of 0.2 or -2 becomes 0.5. A timeline running from 1 to 4 seconds
            // gives 3, and a reversed range gives 0 and then 0.5. The result is written back, so
            // later calls take this manual branch and do not derive it from the timeline again.
            if (behaviourTime != 0)
            {
                behaviourTime = Mathf.Max(MinBehaviourTime, behaviourTime);
                return;
            }

            if (timelineUnit != null && !IsTimelineSuppressedByInterval)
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

            // With behaviourTime 3, 1.5 seconds after play this gives 0.5. At 3 seconds it reaches
            // 1 and the timeline is paused here or by the coroutine, whichever comes first.
            progressForTimeLine = Mathf.Clamp01((Time.time - startTimeForTimeLine) / behaviourTime);
            if (progressForTimeLine < 1)
            {
                return;
            }

            isPlayingTimeLine = false;
            timelineUnit.Pause();
        }

        /// <summary>
        /// 开始执行循环行为。若当前物体已在循环中，会先打断旧循环再重新开始。
        /// doneAction 会在所有有限循环正常结束后调用。
        /// </summary>
        public virtual void Execute(Action doneAction = null)
        {
            // A previous run is stopped without marking it finished, so HaveFinished goes straight
            // from the old run to false for the new one.
            InterruptRunning(markFinished: false, invokeAllLoopsComplete: false);

            haveFinished = false;
            isLooping = true;
            completedLoops = 0;

            // Warns before ParseBehaviourTime, which also leaves the timeline duration out when it
            // is suppressed.
            WarnAndPrepareTimelineSuppression();
            ParseBehaviourTime();

            // StartCoroutine needs an active, enabled component; here the run ends at once as
            // finished, and doneAction is not called.
            if (!isActiveAndEnabled)
            {
                Debug.LogWarning("[SpaceSrcLoopBehaviour] 物体未激活，无法启动循环协程：" + name, this);
                isLooping = false;
                haveFinished = true;
                return;
            }

            runningCoroutine = StartCoroutine(ExecuteLoop(doneAction));
        }

        public virtual void Execute()
        {
            Execute(null);
        }

        /// <summary>
        /// 外部打断循环。已在跑的本轮会截断，不触发 eventAfterAllLoops。
        /// </summary>
        public virtual void Stop()
        {
            InterruptRunning(markFinished: true, invokeAllLoopsComplete: false);
        }

        protected IEnumerator ExecuteLoop(Action doneAction = null)
        {
            // loopCount is read once here, so changing it mid-run does not change whether the loop
            // is infinite.
            bool infinite = loopCount <= 0;

            while (infinite || completedLoops < loopCount)
            {
                ExecuteShowOrHideObj();
                ExecutePlayAnimation();
                eventTrigger?.Invoke();

                if (behaviourTime > 0)
                {
                    yield return new WaitForSeconds(behaviourTime);
                }
                else
                {
                    yield return new WaitForEndOfFrame();
                }

                yield return null;

                PauseTimelineIfNeeded();
                eventAfterBehaviour?.Invoke();

                completedLoops++;

                // Breaks before the interval wait, so no idle time follows the last round. With
                // loopCount 2, behaviourTime 1 and loopInterval 1, rounds start near 0 and 2
                // seconds, and eventAfterAllLoops fires near 3 seconds plus a few frames.
                if (!infinite && completedLoops >= loopCount)
                {
                    break;
                }

                if (loopInterval > 0)
                {
                    yield return new WaitForSeconds(loopInterval);
                }
                else
                {
                    yield return null;
                }
            }

            // State is cleared before the events run, so a handler that calls Execute again starts
            // a fresh run whose coroutine handle is not overwritten afterwards.
            isLooping = false;
            haveFinished = true;
            runningCoroutine = null;

            eventAfterAllLoops?.Invoke();
            doneAction?.Invoke();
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
            if (timelineUnit == null || IsTimelineSuppressedByInterval)
            {
                return;
            }

            timelineUnit.Play();
            isPlayingTimeLine = true;
            startTimeForTimeLine = Time.time;
            progressForTimeLine = 0;
        }

        private void WarnAndPrepareTimelineSuppression()
        {
            if (!IsTimelineSuppressedByInterval)
            {
                return;
            }

            if (timelineUnit == null)
            {
                return;
            }

            Debug.LogWarning(
                $"[{nameof(SpaceSrcLoopBehaviour)}] loopInterval({loopInterval}) < MinBehaviourTime({MinBehaviourTime})，" +
                "已屏蔽 Timeline 时段行为触发：" + name, this);
        }

        /// <summary>
        /// completedLoops is left as it is, so CompletedLoops reports how many rounds finished
        /// before the interruption.
        /// </summary>
        private void InterruptRunning(bool markFinished, bool invokeAllLoopsComplete)
        {
            if (runningCoroutine != null)
            {
                StopCoroutine(runningCoroutine);
                runningCoroutine = null;
            }

            PauseTimelineIfNeeded();
            isLooping = false;

            if (invokeAllLoopsComplete)
            {
                eventAfterAllLoops?.Invoke();
            }

            if (markFinished)
            {
                haveFinished = true;
            }
        }

        /// <summary>
        /// Pauses only a timeline this component marked as playing, so a Stop after Update has
        /// already paused it does not pause it again.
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

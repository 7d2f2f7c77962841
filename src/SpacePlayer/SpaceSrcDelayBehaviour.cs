/*
 * Plays an ordered list of behaviour units, one after another, from a single coroutine. Each unit
 * shows or hides objects, starts its timeline and fires eventTrigger. The component then waits for
 * the unit's behaviourTime, calls Finish and moves to the next unit. While a unit runs, Update
 * ticks only that unit's timeline, selected by currentBehaviourIndex. After the last unit,
 * eventAfterBehaviour, the caller's callback and HaveFinished follow. Disabling the component or
 * calling Execute again interrupts the sequence and pauses the current unit's timeline.
 */
using System.Collections;
using System;
using UnityEngine;
using UnityEngine.Events;

namespace SpacePlayer
{
    /// <summary>
    /// 按顺序执行的一组 <see cref="BehaviourUnitsForGeneralDelayBehaviourGroups"/>，常挂在资源占位物上做显示/隐藏、动画与事件触发。
    /// 执行纯由本组件驱动（<see cref="Update"/> 推进 Timeline），不依赖外部每帧调用。
    /// </summary>
    public class SpaceSrcDelayBehaviour : MonoBehaviour
    {
        [Header("行为单元序列：按顺序执行，每项等待其 behaviourTime 后再执行下一项")]
        public BehaviourUnitsForGeneralDelayBehaviourGroups[] behaviourUnits;

        /// <summary>
        /// Index of the unit that is running. Once it reaches behaviourUnits.Length, the sequence
        /// has ended and Update does nothing.
        /// </summary>
        int currentBehaviourIndex;

        [Header("全部行为单元执行完毕后的事件")]
        public UnityEvent eventAfterBehaviour;

        bool haveFinished;
        Coroutine runningCoroutine;

        internal bool HaveFinished
        {
            get { return haveFinished; }
        }

        protected void Start()
        {
            if (behaviourUnits == null)
            {
                return;
            }

            // Resolves each unit's time early; ExecuteBehaviour parses again before each unit, and
            // repeated parses keep the same value.
            foreach (var unit in behaviourUnits)
            {
                unit?.ParseBehaviourTime();
            }
        }

        protected void OnDisable()
        {
            // Marks the sequence finished without firing eventAfterBehaviour or the caller's
            // callback.
            InterruptRunning(true, false);
        }

        protected void Update()
        {
            if (behaviourUnits == null || currentBehaviourIndex < 0 || currentBehaviourIndex >= behaviourUnits.Length)
            {
                return;
            }

            // Only the running unit's timeline advances; earlier units were paused by Finish and
            // later ones have not started.
            behaviourUnits[currentBehaviourIndex]?.TickTimeline();
        }

        /// <summary>
        /// 启动序列（会先中止正在播放的序列）。
        /// </summary>
        public virtual void Execute(Action doneAction = null)
        {
            // The old unit is aborted while currentBehaviourIndex still points at it; resetting
            // the index first would pause the wrong unit.
            InterruptRunning(false, false);
            currentBehaviourIndex = 0;
            haveFinished = false;

            // If the object is inactive, no unit runs at all: only the sequence-level event and
            // the callback fire.
            if (!isActiveAndEnabled)
            {
                Debug.LogWarning("[SpaceSrcDelayBehaviour] 物体未激活，无法启动序列协程：" + name, this);
                FinishSequenceImmediate(doneAction);
                return;
            }

            runningCoroutine = StartCoroutine(ExecuteBehaviour(doneAction));
        }

        public virtual void Execute()
        {
            Execute(null);
        }

        // 按序执行每个单元：执行 -> 停留 -> 结束 -> 下一单元。
        protected IEnumerator ExecuteBehaviour(Action doneAction = null)
        {
            if (behaviourUnits != null)
            {
                while (currentBehaviourIndex < behaviourUnits.Length)
                {
                    // A null entry costs one frame plus the frame after the index moves on; it
                    // does not end the sequence.
                    BehaviourUnitsForGeneralDelayBehaviourGroups unit = behaviourUnits[currentBehaviourIndex];
                    if (unit != null)
                    {
                        unit.ParseBehaviourTime();
                        unit.Execute();

                        // A unit without a timeline keeps a time of 0, so it lasts only until the
                        // end of the frame. For example, units of 0.5 and 0 take 0.5 seconds plus
                        // a frame, then about one more frame.
                        if (unit.behaviourTime > 0)
                        {
                            yield return new WaitForSeconds(unit.behaviourTime);
                        }
                        else
                        {
                            yield return new WaitForEndOfFrame();
                        }

                        // Finish pauses a timeline that is still playing when the wait ends and
                        // fires that unit's eventAfterBehaviour before the index moves on.
                        unit.Finish();
                    }
                    else
                    {
                        yield return null;
                    }

                    currentBehaviourIndex++;
                    // Each unit step ends with one extra frame, so the next unit starts on a later
                    // frame.
                    yield return null;
                }
            }

            // An empty or null unit list still waits a frame before the completion events.
            yield return null;
            eventAfterBehaviour?.Invoke();
            doneAction?.Invoke();
            haveFinished = true;
            runningCoroutine = null;
        }

        void FinishSequenceImmediate(Action doneAction)
        {
            eventAfterBehaviour?.Invoke();
            doneAction?.Invoke();
            haveFinished = true;
        }

        /// <summary>
        /// markFinished sets HaveFinished, and invokeSequenceComplete fires the sequence's event;
        /// in the shown calls it is always false, so the event never fires on interruption.
        /// </summary>
        void InterruptRunning(bool markFinished, bool invokeSequenceComplete)
        {
            if (runningCoroutine != null)
            {
                StopCoroutine(runningCoroutine);
                runningCoroutine = null;
            }

            if (behaviourUnits != null && currentBehaviourIndex >= 0 && currentBehaviourIndex < behaviourUnits.Length)
            {
                behaviourUnits[currentBehaviourIndex]?.Abort();
            }

            if (invokeSequenceComplete)
            {
                eventAfterBehaviour?.Invoke();
            }

            if (markFinished)
            {
                haveFinished = true;
            }
        }
    }

    /// <summary>
    /// 按顺序执行的一组 SpaceSrcDelayBehaviour 的一个单元
    /// </summary>
    [Serializable]
    public class BehaviourUnitsForGeneralDelayBehaviourGroups
    {
        /// <summary>
        /// Only a manual value is clamped. A timeline-derived time, or 0 when no timeline exists,
        /// is kept as it is, so a unit can last a single frame.
        /// </summary>
        const float MinManualBehaviourTime = 0.5f;

        [Header("单元停留时长（秒）。为 0 时按 Timeline 起止自动解析；无 Timeline 则保持 0，由上层按一帧推进。手动填写时不少于 0.5 秒。")]
        public float behaviourTime;
        [Space(10)]
        [Header("触发后要显示或隐藏的物体")]
        public Transform[] willShowTransforms;
        public Transform[] willHideTransforms;
        [Header("触发后的 Timeline 行为")]
        [Tooltip("时间线动画单元：PlayableDirector + 起止时间")]
        public BehaviourTimeLineUnit timelineUnit;

        protected bool isPlayingTimeLine;
        protected float startTimeForTimeLine;

        internal float progressForTimeLine;

        [Space(10)]
        [Header("触发时立即执行的事件")]
        public UnityEvent eventTrigger;
        [Space(10)]
        [Header("本单元等待结束后触发的事件")]
        public UnityEvent eventAfterBehaviour;

        bool haveFinished;

        internal bool HaveFinished
        {
            get { return haveFinished; }
        }

        // 解析本单元等待时间（>0 沿用自身，否则读取 Timeline）。
        public void ParseBehaviourTime()
        {
            // A manual 0.3 becomes 0.5. With no manual value, start 1 and stop 4 give 3, and a
            // reversed segment gives 0.
            if (behaviourTime != 0)
            {
                behaviourTime = Mathf.Max(MinManualBehaviourTime, behaviourTime);
                return;
            }

            if (timelineUnit != null)
            {
                float t = Mathf.Max(0, timelineUnit.stopTime - timelineUnit.startTime);
                behaviourTime = Mathf.Max(behaviourTime, t);
            }
        }

        // 立即动作：显示/隐藏对象 + 播放 Timeline + eventTrigger。
        public void Execute()
        {
            haveFinished = false;
            // Resets progress even without a timeline, so a reused unit does not report the last
            // run's value.
            progressForTimeLine = 0f;

            if (willShowTransforms != null)
            {
                foreach (Transform tran in willShowTransforms)
                {
                    tran?.gameObject.SetActive(true);
                }
            }

            if (willHideTransforms != null)
            {
                foreach (Transform tran in willHideTransforms)
                {
                    tran?.gameObject.SetActive(false);
                }
            }

            if (timelineUnit != null)
            {
                timelineUnit.Play();
                isPlayingTimeLine = true;
                startTimeForTimeLine = Time.time;
            }

            eventTrigger?.Invoke();
        }

        // 主类 Update 调用：推进 Timeline，进度满 1 则暂停。
        public void TickTimeline()
        {
            // A behaviourTime of 0 skips ticking, so a timeline with a zero-length segment is
            // paused only by Finish or Abort.
            if (!isPlayingTimeLine || behaviourTime <= 0 || timelineUnit == null)
            {
                return;
            }

            progressForTimeLine = Mathf.Clamp01((Time.time - startTimeForTimeLine) / behaviourTime);
            if (progressForTimeLine < 1f)
            {
                return;
            }

            isPlayingTimeLine = false;
            timelineUnit.Pause();
        }

        // 单元正常结束：中止 Timeline 推进并触发 eventAfterBehaviour。
        public void Finish()
        {
            // Abort runs first so the timeline is paused before the unit's follow-up event.
            Abort();
            eventAfterBehaviour?.Invoke();
            haveFinished = true;
        }

        // 外部中止（如主组件被禁用）：仅停止 Timeline 推进，不触发回调。
        public void Abort()
        {
            // Does nothing once the timeline has already paused itself or was never started.
            if (!isPlayingTimeLine)
            {
                return;
            }

            isPlayingTimeLine = false;
            timelineUnit?.Pause();
        }
    }
}

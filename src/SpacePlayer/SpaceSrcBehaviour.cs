/*
 * Runs a one-shot response on a scene object when something calls Execute. Execute first shows and
 * hides the listed objects, starts the timeline and fires eventTrigger. A coroutine then waits for
 * behaviourTime before it fires eventAfterBehaviour and the caller's callback and sets
 * HaveFinished. Update pauses the timeline once its progress reaches 1, and disabling the object
 * stops the wait without firing either event. The serializable helper types wrap an Animation, an
 * Animator parameter, a DOTween path and a PlayableDirector segment.
 */
using System.Collections;
using System;
using System.Globalization;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Events;

namespace SpacePlayer
{
	/// <summary>
	/// 资源响应行为，小部分的行为
	/// 挂在每个具有响应逻辑的物体上
	/// </summary>
	public class SpaceSrcBehaviour : MonoBehaviour
    {
        /// <summary>
        /// Lower bound on the wait, so an instant show or hide still waits half a second before
        /// eventAfterBehaviour fires.
        /// </summary>
        const float MinBehaviourTime = 0.5f;

        [Header("行为时长（秒）。为 0 时由脚本根据 Timeline 起止自动解析；解析后仍不足时按 0.5 秒处理（便于显示/隐藏等瞬时操作）。手动填写时也会钳制到不少于 0.5 秒。")]
        public float behaviourTime;
        [Header("触发后要显示或隐藏的物体")]
        public Transform[] willShowTransforms;
        public Transform[] willHideTransforms;
        [Header("触发后的 Timeline 行为，时间线动画单元：PlayableDirector + 起止时间")]
        public BehaviourTimeLineUnit timelineUnit;

        /// <summary>
        /// isPlayingTimeLine, startTimeForTimeLine and progressForTimeLine are set by
        /// ExecutePlayAnimation and advanced by Update; progressForTimeLine runs from 0 to 1 across
        /// behaviourTime.
        /// </summary>
        protected bool isPlayingTimeLine;
        protected float startTimeForTimeLine;

        internal float progressForTimeLine;

        [Header("触发时立即执行的事件")]
        public UnityEvent eventTrigger;
        [Header("行为执行完毕（等待 behaviourTime）后触发的事件")]
        public UnityEvent eventAfterBehaviour;

        /// <summary>
        /// Becomes false when Execute starts and true when the wait completes, when the immediate
        /// path finishes, or when OnDisable interrupts a running wait.
        /// </summary>
        bool haveFinished;
        Coroutine runningCoroutine;

        internal bool HaveFinished
        {
            get { return haveFinished; }
        }

        protected void Start()
        {
            ParseBehaviourTime();
        }

        /// <summary>
        /// Stopping the coroutine here means neither eventAfterBehaviour nor doneAction fires for
        /// an interrupted run, but HaveFinished still becomes true, so anyone polling it does not
        /// wait forever.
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

        // 解析等待时间（>0 使用自身，否则读取 Timeline）。
        protected void ParseBehaviourTime()
        {
            // Any manual value other than 0 is clamped: 0.2 becomes 0.5, and -1 also becomes 0.5.
            // Because the result is never 0, calling this again keeps the same value.
            if (behaviourTime != 0)
            {
                behaviourTime = Mathf.Max(MinBehaviourTime, behaviourTime);
                return;
            }

            if (timelineUnit != null)
            {
                // A reversed segment counts as 0. For example, start 5 and stop 2 give 0, which
                // the last line raises to 0.5, while start 2 and stop 5 give 3.
                float t = Mathf.Max(0, timelineUnit.stopTime - timelineUnit.startTime);
                behaviourTime = Mathf.Max(behaviourTime, t);
            }
            behaviourTime = Mathf.Max(MinBehaviourTime, behaviourTime);
        }

        // 推进 Timeline 行为。
        protected void Update()
        {
            if (!isPlayingTimeLine || behaviourTime <= 0 || timelineUnit == null)
            {
                return;
            }

            // With behaviourTime 3, progress is 0.5 at 1.5 seconds after Execute and reaches 1 at
            // 3 seconds, when the director is paused rather than stopped, so it holds the last
            // frame.
            progressForTimeLine = Mathf.Clamp01((Time.time - startTimeForTimeLine) / behaviourTime);
            if (progressForTimeLine < 1f)
            {
                return;
            }

            isPlayingTimeLine = false;
            timelineUnit.Pause();
        }

        // 立即动作 + 等待 + 后置动作（带回调版）。
        public virtual void Execute(Action doneAction = null)
        {
            // Any earlier wait is cancelled first, so a repeated Execute restarts the timer and
            // the earlier doneAction never fires.
            haveFinished = false;
            StopRunningCoroutine();

            ExecuteShowOrHideObj();
            ExecutePlayAnimation();
            eventTrigger?.Invoke();

            // Unity cannot start a coroutine on an inactive object, so the follow-up events and
            // the callback run at once, in the same call, without waiting.
            if (!isActiveAndEnabled)
            {
                Debug.LogWarning("[SpaceSrcBehaviour] 物体未激活，无法启动等待协程：" + name, this);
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
            progressForTimeLine = 0f;
        }

        // 等待 behaviourTime 后触发 eventAfterBehaviour 与 doneAction。
        protected IEnumerator ExecuteAfterResponding(Action doneAction = null)
        {
            // behaviourTime is at least 0.5 after Start. The end-of-frame branch covers an Execute
            // that runs before Start has parsed a value of 0 or less.
            if (behaviourTime > 0)
            {
                yield return new WaitForSeconds(behaviourTime);
            }
            else
            {
                yield return new WaitForEndOfFrame();
            }

            // One extra frame follows the wait, so the events fire at least one frame after it.
            yield return null;

            eventAfterBehaviour?.Invoke();
            doneAction?.Invoke();
            haveFinished = true;
            runningCoroutine = null;
        }

        /// <summary>
        /// The same follow-up as the coroutine's end, minus the runningCoroutine reset, because no
        /// coroutine was started.
        /// </summary>
        void FinishImmediate(Action doneAction)
        {
            eventAfterBehaviour?.Invoke();
            doneAction?.Invoke();
            haveFinished = true;
        }

        void StopRunningCoroutine()
        {
            if (runningCoroutine == null)
            {
                return;
            }

            StopCoroutine(runningCoroutine);
            runningCoroutine = null;
        }

        void PauseTimelineIfNeeded()
        {
            // Pauses only a timeline this component started and has not yet paused through Update.
            if (!isPlayingTimeLine)
            {
                return;
            }

            isPlayingTimeLine = false;
            timelineUnit?.Pause();
        }
    }

    [Serializable]
    public class BehaviourAnimationUnit
    {
        public Animation animation;
        public string clipName = "";

        // 播放配置的动画（clipName 为空时用组件默认）。
        internal void Play()
        {
            if (animation != null)
            {
                if (clipName.Equals(""))
                {
                    animation.Play();
                }
                else
                {
                    animation.Play(clipName);
                }
            }
        }
    }

    [Serializable]
    public class BehaviourAnimatorUnit
    {
        public Animator animator;
        public string paraName = "";
        public AnimatorControllerParameterType paraType;
        public string value = "";
        public float behaviourTime = 1f;

        // 按 paraType 把 value 写入 Animator（Trigger 只触发，不读 value）。
        internal void Play()
        {
            if (animator != null)
            {
                // Converts the string value by parameter type. Bool is true only for "true" in any
                // letter case, and anything else gives false.
                switch (paraType)
                {
                    case AnimatorControllerParameterType.Bool:
                        animator.SetBool(paraName, value.ToLower().Equals("true"));
                        break;
                    case AnimatorControllerParameterType.Int:
                        // Int32.Parse throws FormatException for non-numeric text such as "1.5",
                        // and it reads the current culture, unlike the float case below.
                        animator.SetInteger(paraName, Int32.Parse(value));
                        break;
                    case AnimatorControllerParameterType.Float:
                        // The invariant culture means "1.5" always uses a dot as the decimal
                        // separator.
                        animator.SetFloat(paraName, float.Parse(value, CultureInfo.InvariantCulture));
                        break;
                    case AnimatorControllerParameterType.Trigger:
                        animator.SetTrigger(paraName);
                        break;
                }
            }

        }
    }

    [Serializable]
    public class BehaviourDOTweenPathUnit
    {
        public Transform targetTran;
        public DG.Tweening.DOTweenPath targetPath;

        public void Play()
        {
            if (targetTran != null && targetPath != null)
            {
                // The waypoints are copied into a new array so a Path can be built from them; the
                // tween then moves targetTran's local position along straight segments over the
                // path's duration.
                Vector3[] pathArray = new Vector3[targetPath.wps.Count];
                for (int i = 0; i < targetPath.wps.Count; i++)
                {
                    pathArray[i] = targetPath.wps[i];
                }

                DG.Tweening.Plugins.Core.PathCore.Path localPath = new DG.Tweening.Plugins.Core.PathCore.Path
                    (DG.Tweening.PathType.Linear, pathArray, 10, Color.red);

                targetTran.DOLocalPath(localPath, targetPath.duration, DG.Tweening.PathMode.Full3D);
            }
        }
    }

    [Serializable]
    public class BehaviourTimeLineUnit
    {
        public PlayableDirector playableDirector;
        public float startTime;
        public float stopTime;

        // 从 startTime 开始播放 PlayableDirector。
        internal void Play()
        {
            if (playableDirector != null)
            {
                // Setting both initialTime and time makes Play start at startTime instead of
                // resuming where the director last paused.
                playableDirector.initialTime = startTime;
                playableDirector.time = startTime;
                playableDirector.Play();
            }
        }

        // 暂停 PlayableDirector。
        internal void Pause()
        {
            if (playableDirector != null)
            {
                playableDirector.Pause();
            }
        }

        // 停止 PlayableDirector。
        internal void Stop()
        {
            if (playableDirector != null)
            {
                playableDirector.Stop();
            }
        }
    }
}

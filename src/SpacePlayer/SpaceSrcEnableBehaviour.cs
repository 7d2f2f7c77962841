/*
 * Runs a response each time its object becomes active, as OnEnable calls Execute. Execute shows
 * and hides the listed objects, starts the timeline and fires eventTrigger. A coroutine then waits
 * for behaviourTime before it fires eventAfterBehaviour. Update pauses the timeline when its
 * progress reaches 1, and OnDisable cancels the wait without firing events but marks the run
 * finished.
 */
using System.Collections;
using System;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Events;

namespace SpacePlayer
{
	/// <summary>
	/// 在物体触发OnEnable后执行的行为
	/// </summary>
	public class SpaceSrcEnableBehaviour : MonoBehaviour
	{
		const float MinBehaviourTime = 0.5f;

		[Header("行为时长（秒）。为 0 时由脚本根据 Timeline 起止自动解析；解析后仍不足时按 0.5 秒处理（便于显示/隐藏等瞬时操作）。手动填写时也会钳制到不少于 0.5 秒。")]
		public float behaviourTime;
		[Header("触发后要显示或隐藏的物体")]
		public Transform[] willShowTransforms;
		public Transform[] willHideTransforms;
		[Header("触发后的 Timeline 行为，时间线动画单元：PlayableDirector + 起止时间")]
		public BehaviourTimeLineUnit timelineUnit;

		protected bool isPlayingTimeLine;
		protected float startTimeForTimeLine;

		internal float progressForTimeLine;

		[Header("触发时立即执行的事件")]
		public UnityEvent eventTrigger;
		[Header("行为执行完毕（等待 behaviourTime）后触发的事件")]
		public UnityEvent eventAfterBehaviour;

		bool haveFinished;
		Coroutine runningCoroutine;

		internal bool HaveFinished
		{
			get { return haveFinished; }
		}

		/// <summary>
		/// OnEnable runs after Awake but before Start, so parsing here gives the first Execute a
		/// resolved time; the parse in Start leaves it unchanged.
		/// </summary>
		protected void Awake()
		{
			ParseBehaviourTime();
		}

		protected void Start()
		{
			ParseBehaviourTime();
		}

		// 物体激活时即刻执行一次响应。
		void OnEnable()
		{
			// OnEnable fires on every activation, so each re-enable restarts the whole response,
			// including the timeline from startTime.
			Execute();
		}

		protected void OnDisable()
		{
			// Only an interrupted wait sets HaveFinished here; if no wait is running, the flag
			// keeps its value.
			if (runningCoroutine != null)
			{
				StopCoroutine(runningCoroutine);
				runningCoroutine = null;
				haveFinished = true;
			}
			PauseTimelineIfNeeded();
		}

		protected void ParseBehaviourTime()
		{
			// A manual -2 or 0.1 becomes 0.5. With 0 and a timeline segment from 0 to 2, the
			// result is 2; with no timeline it is 0.5.
			if (behaviourTime != 0)
			{
				behaviourTime = Mathf.Max(MinBehaviourTime, behaviourTime);
				return;
			}

			if (timelineUnit != null)
			{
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
			haveFinished = false;
			StopRunningCoroutine();

			ExecuteShowOrHideObj();
			ExecutePlayAnimation();
			eventTrigger?.Invoke();

			// During OnEnable the object already counts as active and enabled, so this path
			// applies only to a direct call on an inactive object.
			if (!isActiveAndEnabled)
			{
				Debug.LogWarning("[SpaceSrcEnableBehaviour] 物体未激活，无法启动等待协程：" + name, this);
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
			if (behaviourTime > 0)
			{
				yield return new WaitForSeconds(behaviourTime);
			}
			else
			{
				// Reached only when behaviourTime is 0 or less, which the parse in Awake prevents
				// for calls made after it.
				yield return new WaitForEndOfFrame();
			}

			yield return null;

			eventAfterBehaviour?.Invoke();
			doneAction?.Invoke();
			haveFinished = true;
			runningCoroutine = null;
		}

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
			if (!isPlayingTimeLine)
			{
				return;
			}

			isPlayingTimeLine = false;
			timelineUnit?.Pause();
		}
	}
}

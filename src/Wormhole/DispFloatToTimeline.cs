/*
 * Drives a PlayableDirector in two modes. Show() plays forward from a start time, and Update polls
 * each frame, snapping to the end time and pausing once it is reached. Show(float) holds the
 * timeline on a single frame by evaluating it and setting the root playable's speed to 0.
 * isSegmentPlaying links the two modes: Show() sets it, while Show(float), Update on arrival and
 * Reset clear it. A frame hold therefore cancels any pending segment stop.
 */
using UnityEngine;
using UnityEngine.Playables;

namespace Wormhole
{
    /// <summary>
    /// 预期效果：
    /// 1. Show() 区间播放：
    ///   – 时间从配置的 timeOfStarting 开始播；
    ///   – 到达配置的 timeOfEnding 时暂停。
    ///   配置中起始大于终止时会自动交换，保证总是按正向播放。
    /// 2. Show(float) 卡帧：
    ///   – 时间为输入值乘以 valueRatio，并夹到 Timeline 的有效时长区间内；
    ///   – Playable 速度固定为 0，停留在该帧。
    /// </summary>
    public class DispFloatToTimeline : DisplayBase
    {
        [Header("要控制的 PlayableDirector；为空则取自身上的组件")]
        public PlayableDirector playableDirector;

        [Header("Show() 区间播放的起始时间（秒）")]
        public float timeOfStarting;

        [Header("Show() 区间播放的终止时间（秒）；到达后暂停")]
        public float timeOfEnding;

        [Header("输入值倍率；仅 Show(float) 卡帧时有效，结果钳制到 [0, Timeline 时长]")]
        public float valueRatio = 1f;

        private float value;
        private bool isSegmentPlaying;
        /// <summary>
        /// The time Update pauses at; only read while isSegmentPlaying is true.
        /// </summary>
        private float segmentEndTime;

        public float TimeOfStarting { get => timeOfStarting; set => timeOfStarting = value; }
        public void SetTimeOfStarting(float f) => timeOfStarting = f;

        public float TimeOfEnding { get => timeOfEnding; set => timeOfEnding = value; }
        public void SetTimeOfEnding(float f) => timeOfEnding = f;

        private void Awake()
        {
            if (playableDirector == null) playableDirector = GetComponent<PlayableDirector>();
        }

        public void Show()
        {
            OnStartShow();
            if (!EnsureDirector())
            {
                OnEndShow();
                return;
            }

            value = 0f;

            // Negative times become 0. Example: start 5, end 2 swaps to [2,5]; start 3, end -1
            // swaps and clamps to [0,3]. The end time is not clamped to the timeline's duration.
            float start = Mathf.Max(0f, timeOfStarting);
            float end = timeOfEnding;
            if (end < start)
            {
                Debug.LogWarning($"{name} 的 DispFloatToTimeline 终止时间小于起始时间，已交换: [{timeOfStarting}, {timeOfEnding}]", this);
                float t = start;
                start = end;
                end = t;
                start = Mathf.Max(0f, start);
            }

            // Hold keeps the last frame instead of wrapping or stopping if playback runs past the
            // timeline's end.
            playableDirector.extrapolationMode = DirectorWrapMode.Hold;
            playableDirector.initialTime = start;
            playableDirector.time = start;
            // Evaluate shows the start frame at once. SetSpeed only acts on a valid graph, so it
            // runs after Play, and speed 1 undoes a 0 left by an earlier Show(float).
            playableDirector.Evaluate();
            playableDirector.Play();
            SetSpeed(1f);

            segmentEndTime = end;
            // Update starts checking for the end only after the director is positioned and
            // playing.
            isSegmentPlaying = true;

            OnEndShow();
        }

        public void Show(float _value)
        {
            OnStartShow();
            if (!EnsureDirector())
            {
                OnEndShow();
                return;
            }

            isSegmentPlaying = false;
            value = _value;
            // Example: value 2, ratio 1.5, duration 2.5 gives 3, which is clamped to 2.5.
            float time = ClampToDuration(_value * valueRatio);
            playableDirector.extrapolationMode = DirectorWrapMode.Hold;
            playableDirector.initialTime = time;
            playableDirector.time = time;
            playableDirector.Evaluate();
            playableDirector.Play();
            // The director stays in the playing state but frozen, so a later Show() only needs to
            // move time and restore speed.
            SetSpeed(0f);

            OnEndShow();
        }

        private void Update()
        {
            if (!isSegmentPlaying || playableDirector == null) return;
            // Uses >= because a frame can step past the end; time is snapped back to exactly
            // segmentEndTime before pausing.
            if (playableDirector.time >= segmentEndTime)
            {
                playableDirector.time = segmentEndTime;
                playableDirector.Evaluate();
                playableDirector.Pause();
                isSegmentPlaying = false;
            }
        }

        public override void Reset()
        {
            isSegmentPlaying = false;
            if (playableDirector == null) return;
            // Rewinds to 0 and restores speed 1 before Stop, so a frame hold does not carry over
            // into the next play.
            playableDirector.initialTime = 0;
            playableDirector.time = 0;
            playableDirector.Evaluate();
            SetSpeed(1f);
            playableDirector.Stop();
        }

        private bool EnsureDirector()
        {
            if (playableDirector == null) playableDirector = GetComponent<PlayableDirector>();
            if (playableDirector == null)
            {
                Debug.LogWarning($"{name} 的 DispFloatToTimeline 没有可用的 playableDirector", this);
                return false;
            }
            return true;
        }

        private float ClampToDuration(float time)
        {
            double duration = playableDirector.duration;
            // If the duration is unusable, only the lower bound of 0 is applied.
            if (double.IsNaN(duration) || double.IsInfinity(duration) || duration <= 0)
                return Mathf.Max(0f, time);
            return Mathf.Clamp(time, 0f, (float)duration);
        }

        private void SetSpeed(float speed)
        {
            // Only the first root playable's speed is changed, and nothing happens while the graph
            // is not built.
            if (playableDirector.playableGraph.IsValid())
                playableDirector.playableGraph.GetRootPlayable(0).SetSpeed(speed);
        }
    }
}

/*
 * Freezes a legacy Animation clip at a time derived from a float, so the clip acts as a scrubber.
 * Show and Reset both look up the clip state through GetTargetState. GetTargetState logs and
 * returns null when the component, the name or the clip is missing, and both callers then leave
 * the animation untouched. Show pins speed to zero before setting the time and playing, so the
 * sampled pose stays put. Reset restores speed 1, samples time 0 and stops the clip.
 */
using UnityEngine;

namespace Wormhole
{
    /// <summary>
    /// 通过浮点数卡动 Animation 组件上的某个 AnimationClip。value 乘以倍率后钳制到 0 到剪辑长度（单位：秒）；
    /// 使用 AnimationState.speed = 0 把剪辑时间固定到目标位置，触发 Play(clip) 让覆盖生效，
    /// 再调用 Sample()。Reset() 把 speed 还原为 1 并停止剪辑。
    /// </summary>
    public class DispFloatToAnimation : DisplayBase
    {
        [Header("要通过 Float 卡帧控制的 Animation；为空则取自身上的 Animation")]
        public Animation targetAnimation;

        [Header("目标剪辑名称（须在 Animation 组件上已添加）")]
        public string targetClipName;

        [Header("输入值倍率；结果再钳制到 [0, 剪辑长度]")]
        public float valueRatio = 1f;

        /// <summary>
        /// The setter does not validate the name. A name with no matching clip is only reported on
        /// the next Show or Reset.
        /// </summary>
        public string TargetClipName
        {
            get => targetClipName;
            set => targetClipName = value;
        }

        private void Awake()
        {
            if (targetAnimation == null)
            {
                targetAnimation = GetComponent<Animation>();
            }
        }

        public void Show(float _value)
        {
            OnStartShow();
            AnimationState state = GetTargetState();
            if (state == null)
            {
                OnEndShow();
                return;
            }
            // Example: value 3 with valueRatio 0.5 on a 2-second clip gives 1.5 s. Value 10 clamps
            // to 2, and negative values clamp to 0.
            float target = Mathf.Clamp(_value * valueRatio, 0f, state.length);
            // Speed zero stops the clip from advancing after this call, so the time set next is
            // the pose that remains.
            state.speed = 0f;
            state.time = target;
            targetAnimation.Play(targetClipName);
            // Sample evaluates the pose right away instead of waiting for the next animation
            // update.
            targetAnimation.Sample();
            OnEndShow();
        }

        public override void Reset()
        {
            AnimationState state = GetTargetState();
            if (state == null)
            {
                return;
            }
            state.speed = 1f;
            state.time = 0f;
            // Sampling at time 0 before Stop leaves the object in the clip's first-frame pose.
            targetAnimation.Sample();
            targetAnimation.Stop();
        }

        private AnimationState GetTargetState()
        {
            if (targetAnimation == null)
            {
                Debug.LogWarning($"{name} 的 DispFloatToAnimation 没有可用的 targetAnimation", this);
                return null;
            }
            if (string.IsNullOrEmpty(targetClipName))
            {
                Debug.LogWarning($"{name} 的 DispFloatToAnimation.targetClipName 为空", this);
                return null;
            }
            AnimationState state = targetAnimation[targetClipName];
            if (state == null)
            {
                Debug.LogWarning($"{name} 的 DispFloatToAnimation 找不到剪辑: \"{targetClipName}\"", this);
                return null;
            }
            return state;
        }
    }
}

/*
 * Scrubs whatever state is active on Animator layer 0. It replays that state at a normalized time
 * computed from a float, then freezes the Animator with speed 0. Reset replays the same current
 * state from its start at speed 1. Both methods call Update(0) so the new pose is evaluated at
 * once without advancing time.
 */
using UnityEngine;

namespace Wormhole
{
    /// <summary>
    /// 通过浮点数卡动 Animator 第 0 层的当前状态到对应时间。
    /// 输入值乘以倍率后按秒钳制到 [0, 当前状态长度]，换算为归一化时间后 Play 该状态并把 speed 置 0，
    /// 不需要知道具体状态名或剪辑名。Reset() 把当前状态回到起点并把 speed 还原为 1。
    /// </summary>
    public class DispFloatToAnimator : DisplayBase
    {
        [Header("要通过 Float 卡帧控制的 Animator；为空则取自身上的 Animator")]
        public Animator targetAnimator;

        [Header("输入值倍率；结果按秒钳制到 [0, 当前状态长度]")]
        public float valueRatio = 1f;

        private void Awake()
        {
            if (targetAnimator == null)
            {
                targetAnimator = GetComponent<Animator>();
            }
        }

        public void Show(float _value)
        {
            OnStartShow();
            if (targetAnimator == null)
            {
                Debug.LogWarning($"{name} 的 DispFloatToAnimator 没有可用的 targetAnimator", this);
                OnEndShow();
                return;
            }
            AnimatorStateInfo info = targetAnimator.GetCurrentAnimatorStateInfo(0);
            float length = info.length;
            // Example: value 2 with valueRatio 1 on a 4-second state gives target 2 and normalized
            // 0.5. A zero-length state always maps to 0, which avoids dividing by zero.
            float target = length > 0f ? Mathf.Clamp(_value * valueRatio, 0f, length) : 0f;
            float normalized = length > 0f ? target / length : 0f;
            targetAnimator.Play(info.fullPathHash, 0, normalized);
            // Speed is set on the whole Animator, so every layer stops advancing, not just layer
            // 0.
            targetAnimator.speed = 0f;
            targetAnimator.Update(0f);
            OnEndShow();
        }

        public override void Reset()
        {
            if (targetAnimator == null)
            {
                return;
            }
            AnimatorStateInfo info = targetAnimator.GetCurrentAnimatorStateInfo(0);
            targetAnimator.Play(info.fullPathHash, 0, 0f);
            targetAnimator.speed = 1f;
            targetAnimator.Update(0f);
        }
    }
}

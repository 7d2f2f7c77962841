/*
 * Compares an incoming integer with a target answer and fires one of two UnityEvents. RerollTarget
 * draws the target in Awake and again on every Reset. It uses rightIntsPool when that has entries,
 * otherwise the inclusive range. An invalid range sets hasValidTarget to false, and Show then logs
 * and skips the comparison.
 */
using UnityEngine;
using UnityEngine.Events;

namespace Wormhole
{
    public class DispIntToRightWrongEvent : DisplayBase
    {
        [Header("传入值等于当前正确答案时触发")]
        public UnityEvent eventOfEqualTarget;

        [Header("传入值不等于当前正确答案时触发")]
        public UnityEvent eventOfNotEqualTarget;

        [Header("正确答案候选池；有元素时优先使用，并忽略下方范围。1 个为固定答案，多个则随机抽 1 个")]
        public int[] rightIntsPool;

        [Header("池为空时使用的正确答案闭区间 [Start, End]；两端相等为固定值，End 大于 Start 为随机")]
        public int rightIntsAreaStart;
        public int rightIntsAreaEnd;

        private int curTargetInt;
        /// <summary>
        /// False only after a reroll that found an empty pool and an inverted range; Show does not
        /// compare while it is false.
        /// </summary>
        private bool hasValidTarget;

        public int CurrentTargetInt => curTargetInt;

        private void Awake()
        {
            RerollTarget();
        }

        public void Show(int value)
        {
            OnStartShow();

            if (!hasValidTarget)
            {
                Debug.LogWarning($"{name} 的 DispIntToRightWrongEvent 正确答案未配置有效，跳过比较", this);
                OnEndShow();
                return;
            }

            if (value == curTargetInt)
            {
                eventOfEqualTarget?.Invoke();
            }
            else
            {
                eventOfNotEqualTarget?.Invoke();
            }

            OnEndShow();
        }

        public override void Reset()
        {
            RerollTarget();
        }

        public void RerollTarget()
        {
            if (rightIntsPool != null && rightIntsPool.Length > 0)
            {
                if (rightIntsPool.Length == 1)
                {
                    curTargetInt = rightIntsPool[0];
                }
                else
                {
                    // Uniform over slots, so a value listed twice in the pool is twice as likely
                    // to be drawn.
                    curTargetInt = rightIntsPool[Random.Range(0, rightIntsPool.Length)];
                }

                hasValidTarget = true;
                return;
            }

            if (rightIntsAreaEnd == rightIntsAreaStart)
            {
                curTargetInt = rightIntsAreaStart;
                hasValidTarget = true;
                return;
            }

            if (rightIntsAreaEnd > rightIntsAreaStart)
            {
                // +1 because the int overload of Random.Range excludes its max: Start 1, End 3
                // calls Range(1, 4) and yields 1, 2 or 3.
                curTargetInt = Random.Range(rightIntsAreaStart, rightIntsAreaEnd + 1);
                hasValidTarget = true;
                return;
            }

            // Reached only when End < Start; the old curTargetInt is kept but Show ignores it
            // until a later reroll succeeds.
            hasValidTarget = false;
            Debug.LogWarning($"{name} 的 DispIntToRightWrongEvent 范围无效：rightIntsAreaEnd 必须 ≥ rightIntsAreaStart（当前 {rightIntsAreaStart} ~ {rightIntsAreaEnd}）", this);
        }
    }
}

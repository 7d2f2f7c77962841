/*
 * Sets or offsets chosen local position axes of a Transform from a float, and can restore the
 * position captured before the first change. ResolveTarget prefers the assigned transform, then an
 * active scene object found by name, then this object. It runs again on every Show, so a name set
 * through the property takes effect on the next call. Show passes the current localPosition
 * through ApplyAxis and writes it back, and Reset writes back the position cached for that target.
 */
using UnityEngine;

namespace Wormhole
{
    /// <summary>
    /// 按浮点数构造当前（或增量）的 localPosition 写入 Transform。
    /// 与 DispFloatToLocalEulerAngles 对位：targetAxis 决定哪些轴参与、floatIsDelta 决定覆盖还是累加。
    /// Reset() 把 localPosition 恢复到首次缓存下来的原始值。
    /// </summary>
    public class DispFloatToLocalPosition : DisplayBase
    {
        [Header("要驱动的目标 Transform；为空则按名称查找，再找不到则用自身")]
        public Transform targetTransform;

        [Header("targetTransform 为空时，用 GameObject.Find 按该名字查找（仅能找到激活物体）")]
        public string targetTransformName;

        [Header("要驱动的轴；未指定的轴保持当前值")]
        public Axis targetAxis;

        [Header("勾选：在当前 localPosition 上累加；不勾选：直接赋值为传入值")]
        public bool floatIsDelta;

        private Vector3 oriValue;
        private bool hasOriValue;

        /// <summary>
        /// A different name drops the resolved target and the cached position together, so the
        /// restore point always belongs to the object being driven.
        /// </summary>
        public string TargetTransformName
        {
            get => targetTransformName;
            set
            {
                if (targetTransformName != value)
                {
                    targetTransform = null;
                    hasOriValue = false;
                }
                targetTransformName = value;
            }
        }

        private void Awake()
        {
            ResolveTarget();
            CacheOriginal();
        }

        private void ResolveTarget()
        {
            if (targetTransform != null)
            {
                return;
            }
            if (!string.IsNullOrEmpty(targetTransformName))
            {
                GameObject go = GameObject.Find(targetTransformName);
                if (go != null)
                {
                    targetTransform = go.transform;
                }
            }
            // After this fallback the field is non-null, so later calls skip the name lookup until
            // the property clears the field again.
            if (targetTransform == null)
            {
                targetTransform = transform;
            }
        }

        private void CacheOriginal()
        {
            if (targetTransform == null)
            {
                hasOriValue = false;
                return;
            }
            oriValue = targetTransform.localPosition;
            hasOriValue = true;
        }

        public void Show(float value)
        {
            OnStartShow();
            ResolveTarget();
            if (targetTransform == null)
            {
                Debug.LogWarning($"{name} 的 DispFloatToLocalPosition 没有可用的 targetTransform", this);
                OnEndShow();
                return;
            }
            if (!hasOriValue)
            {
                CacheOriginal();
            }
            // localPosition is relative to the parent, so the input is in the parent's units, not
            // world units.
            Vector3 pos = targetTransform.localPosition;
            ApplyAxis(ref pos, value);
            targetTransform.localPosition = pos;
            OnEndShow();
        }

        private void ApplyAxis(ref Vector3 pos, float value)
        {
            switch (targetAxis)
            {
                case Axis.X:
                    // Example with Y selected on (1, 2, 3) and value 5: absolute mode gives (1, 5,
                    // 3), and delta mode gives (1, 7, 3).
                    pos.x = floatIsDelta ? pos.x + value : value;
                    break;
                case Axis.Y:
                    pos.y = floatIsDelta ? pos.y + value : value;
                    break;
                case Axis.Z:
                    pos.z = floatIsDelta ? pos.z + value : value;
                    break;
                case Axis.XZ:
                    pos.x = floatIsDelta ? pos.x + value : value;
                    pos.z = floatIsDelta ? pos.z + value : value;
                    break;
                case Axis.XY:
                    pos.x = floatIsDelta ? pos.x + value : value;
                    pos.y = floatIsDelta ? pos.y + value : value;
                    break;
                case Axis.YZ:
                    pos.y = floatIsDelta ? pos.y + value : value;
                    pos.z = floatIsDelta ? pos.z + value : value;
                    break;
                // Any other Axis value moves all three axes. Absolute 2 gives (2, 2, 2), and delta
                // 2 shifts (1, 2, 3) to (3, 4, 5).
                default:
                    if (floatIsDelta)
                    {
                        pos.x += value;
                        pos.y += value;
                        pos.z += value;
                    }
                    else
                    {
                        pos = new Vector3(value, value, value);
                    }
                    break;
            }
        }

        public override void Reset()
        {
            // Without a cached original, for example right after a rename, Reset leaves the
            // position untouched.
            if (targetTransform == null || !hasOriValue)
            {
                return;
            }
            targetTransform.localPosition = oriValue;
        }
    }
}

/*
 * Sets, or adds a float to, chosen local Euler angle axes of a Transform, and can restore the
 * angles captured before the first change. The target comes from the assigned field, then a scene
 * lookup by name, then this object. ResolveTarget runs in Awake and again on every Show, so a name
 * changed through the property takes effect on the next call. Show reads the current angles, lets
 * ApplyAxis overwrite or add on the selected axes, and writes them back.
 */
using UnityEngine;

namespace Wormhole
{
    /// <summary>
    /// 按浮点数构造当前（或增量）的 localEulerAngles 写入 Transform。
    /// 例如输入 90 且只接到 X 轴：X=90、YZ 保持原样；〈勾选 floatIsDelta〉时不再覆盖，
    /// 而是在当前欧拉角的相应轴上累加。Reset() 把 localEulerAngles 恢复到首次缓存下来的原始值。
    /// </summary>
    public class DispFloatToLocalEulerAngles : DisplayBase
    {
        [Header("要驱动的目标 Transform；为空则按名称查找，再找不到则用自身")]
        public Transform targetTransform;

        [Header("targetTransform 为空时，用 GameObject.Find 按该名字查找（仅能找到激活物体）")]
        public string targetTransformName;

        [Header("要驱动的轴；未指定的轴保持当前值")]
        public Axis targetAxis;

        [Header("勾选：在当前欧拉角上累加；不勾选：直接赋值为传入的度数")]
        public bool floatIsDelta;

        private Vector3 oriValue;
        private bool hasOriValue;

        /// <summary>
        /// A different name clears both the resolved target and the cached angles. The next Show
        /// then looks the object up again and records its angles as the new restore point.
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
            // Once the field falls back to this object it is non-null, so later calls return early
            // and do not retry the name until the property clears the field.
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
            oriValue = targetTransform.localEulerAngles;
            hasOriValue = true;
        }

        public void Show(float value)
        {
            OnStartShow();
            ResolveTarget();
            if (targetTransform == null)
            {
                Debug.LogWarning($"{name} 的 DispFloatToLocalEulerAngles 没有可用的 targetTransform", this);
                OnEndShow();
                return;
            }
            if (!hasOriValue)
            {
                CacheOriginal();
            }
            // Unity reports these angles in the 0..360 range, so a delta adds to that reading. For
            // example, X at -30 reads as 330, and a delta of 40 writes 370.
            Vector3 euler = targetTransform.localEulerAngles;
            ApplyAxis(ref euler, value);
            targetTransform.localEulerAngles = euler;
            OnEndShow();
        }

        private void ApplyAxis(ref Vector3 euler, float value)
        {
            switch (targetAxis)
            {
                case Axis.X:
                    // Example with value 90 on X: absolute mode sets X to 90, and delta mode turns
                    // a current 30 into 120.
                    euler.x = floatIsDelta ? euler.x + value : value;
                    break;
                case Axis.Y:
                    euler.y = floatIsDelta ? euler.y + value : value;
                    break;
                case Axis.Z:
                    euler.z = floatIsDelta ? euler.z + value : value;
                    break;
                case Axis.XZ:
                    euler.x = floatIsDelta ? euler.x + value : value;
                    euler.z = floatIsDelta ? euler.z + value : value;
                    break;
                case Axis.XY:
                    euler.x = floatIsDelta ? euler.x + value : value;
                    euler.y = floatIsDelta ? euler.y + value : value;
                    break;
                case Axis.YZ:
                    euler.y = floatIsDelta ? euler.y + value : value;
                    euler.z = floatIsDelta ? euler.z + value : value;
                    break;
                // Any Axis value not listed above drives all three axes. In absolute mode, 45
                // gives (45, 45, 45).
                default:
                    if (floatIsDelta)
                    {
                        euler.x += value;
                        euler.y += value;
                        euler.z += value;
                    }
                    else
                    {
                        euler = new Vector3(value, value, value);
                    }
                    break;
            }
        }

        public override void Reset()
        {
            // Right after a name change and before the next Show, hasOriValue is false, so Reset
            // does nothing.
            if (targetTransform == null || !hasOriValue)
            {
                return;
            }
            targetTransform.localEulerAngles = oriValue;
        }
    }
}

/*
 * Sets one, two or all three axes of a Transform's localScale from a float, either replacing each
 * chosen axis or adding the float to it. The target is looked up in Awake and again on each Show.
 * The order is the assigned reference, then an active GameObject found by name, then this object's
 * own transform. The scale seen before the first write is cached so Reset can put it back.
 * Changing the name through TargetTransformName clears both the target and the cache, so the next
 * Show looks the target up again and caches its scale again.
 */
using UnityEngine;

namespace Wormhole
{
    public class DispFloatToLocalScale : DisplayBase
    {
        [Header("要驱动的目标 Transform；为空则按名称查找，再找不到则用自身")]
        public Transform targetTransform;

        [Header("targetTransform 为空时，用 GameObject.Find 按该名字查找（仅能找到激活物体）")]
        public string targetTransformName;

        [Header("要驱动的轴；未指定的轴保持当前值")]
        public Axis targetAxis;

        [Header("勾选：在当前 localScale 上累加；不勾选：直接赋值为传入值")]
        public bool floatIsDelta;

        /// <summary>
        /// The scale to restore on Reset. hasOriValue guards it so that a never-filled default of
        /// (0,0,0) is never written back.
        /// </summary>
        private Vector3 oriValue;
        private bool hasOriValue;

        public string TargetTransformName
        {
            get => targetTransformName;
            set
            {
                // Only a real change clears state; assigning the same name keeps the resolved
                // target and its cached scale. Writing the public field directly skips this reset.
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
            // An assigned target wins even if targetTransformName names a different object.
            if (targetTransform != null) return;
            if (!string.IsNullOrEmpty(targetTransformName))
            {
                // If no active object has that name, the fallback to this transform is stored.
                // Later calls then return at the first check, so an object with that name
                // activated afterwards is not picked up until the name is changed.
                GameObject go = GameObject.Find(targetTransformName);
                if (go != null) targetTransform = go.transform;
            }
            if (targetTransform == null) targetTransform = transform;
        }

        private void CacheOriginal()
        {
            if (targetTransform == null)
            {
                hasOriValue = false;
                return;
            }
            oriValue = targetTransform.localScale;
            hasOriValue = true;
        }

        public void Show(float value)
        {
            OnStartShow();
            ResolveTarget();
            if (targetTransform == null)
            {
                Debug.LogWarning($"{name} 的 DispFloatToLocalScale 没有可用的 targetTransform", this);
                OnEndShow();
                return;
            }
            // Cache before the first write so Reset returns to the scale from before any Show, not
            // an intermediate one.
            if (!hasOriValue) CacheOriginal();

            Vector3 scale = targetTransform.localScale;
            ApplyAxis(ref scale, value);
            targetTransform.localScale = scale;
            OnEndShow();
        }

        /// <summary>
        /// Axes not named by targetAxis keep their current value. Example: scale (1,2,3), Axis.XZ,
        /// value 0.5 gives (1.5,2,3.5) with floatIsDelta and (0.5,2,0.5) without.
        /// </summary>
        private void ApplyAxis(ref Vector3 scale, float value)
        {
            switch (targetAxis)
            {
                case Axis.X:
                    scale.x = floatIsDelta ? scale.x + value : value;
                    break;
                case Axis.Y:
                    scale.y = floatIsDelta ? scale.y + value : value;
                    break;
                case Axis.Z:
                    scale.z = floatIsDelta ? scale.z + value : value;
                    break;
                case Axis.XZ:
                    scale.x = floatIsDelta ? scale.x + value : value;
                    scale.z = floatIsDelta ? scale.z + value : value;
                    break;
                case Axis.XY:
                    scale.x = floatIsDelta ? scale.x + value : value;
                    scale.y = floatIsDelta ? scale.y + value : value;
                    break;
                case Axis.YZ:
                    scale.y = floatIsDelta ? scale.y + value : value;
                    scale.z = floatIsDelta ? scale.z + value : value;
                    break;
                // Any Axis value not listed above drives all three axes; in replace mode the
                // result is the uniform scale (value,value,value).
                default:
                    if (floatIsDelta)
                    {
                        scale.x += value;
                        scale.y += value;
                        scale.z += value;
                    }
                    else
                    {
                        scale = new Vector3(value, value, value);
                    }
                    break;
            }
        }

        public override void Reset()
        {
            // Does nothing if no scale was cached. It restores the cached scale only, not the
            // previous target, and stays repeatable because the cache is kept.
            if (targetTransform == null || !hasOriValue) return;
            targetTransform.localScale = oriValue;
        }
    }
}

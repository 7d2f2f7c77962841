/*
 * Aligns a driven transform (this object, or one named or assigned) to the world position,
 * rotation and local scale of a reference transform passed to Show. Depending on the flags and
 * duration it does this instantly or with a DOTween sequence. The driven transform's pose is
 * cached when it is first resolved, and Reset kills running tweens and writes that pose back.
 * Changing TargetTransformName drops both the resolved transform and its cached pose, so the next
 * Show resolves and caches the new one.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.Serialization;

namespace Wormhole
{
    public class DispTransformToTarget : DisplayBase
    {
        [Header("是否对齐世界位置")]
        public bool alignPos = true;

        [Header("过渡时长（秒）；≤0 表示立即对齐")]
        public float duration = 0f;

        [Header("是否对齐世界旋转")]
        public bool alignRot = false;

        [Header("是否对齐 localScale")]
        [FormerlySerializedAs("alighScale")]
        public bool alignScale = false;

        [Header("被驱动的 Transform；为空则按名称查找，再找不到则用自身")]
        public Transform targetTransform;

        [Header("targetTransform 为空时，用 GameObject.Find 按该名字查找（仅能找到激活物体）")]
        public string targetTransformName;

        Vector3 oriPosition;
        Quaternion oriRotation;
        Vector3 oriLocalScale;
        bool hasOriPose;

        /// <summary>
        /// Only a real change of name clears the cache. Assigning the same name keeps the resolved
        /// transform and the pose Reset would restore.
        /// </summary>
        public string TargetTransformName
        {
            get { return targetTransformName; }
            set
            {
                if (targetTransformName != value)
                {
                    targetTransform = null;
                    hasOriPose = false;
                }
                targetTransformName = value;
            }
        }

        /// <summary>
        /// Caching in Awake lets Reset return to the pose from before any Show.
        /// </summary>
        void Awake()
        {
            ResolveDriven();
            CacheOriginalPose();
        }

        void ResolveDriven()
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
            if (targetTransform == null)
            {
                targetTransform = transform;
            }
        }

        void CacheOriginalPose()
        {
            if (targetTransform == null)
            {
                hasOriPose = false;
                return;
            }
            oriPosition = targetTransform.position;
            oriRotation = targetTransform.rotation;
            oriLocalScale = targetTransform.localScale;
            hasOriPose = true;
        }

        /// <summary>
        /// 将被驱动物体 targetTransform 对齐到目标姿态（运行时可改 targetTransformName 指向其他物体）。
        /// </summary>
        public void Show(Transform poseReference)
        {
            OnStartShow();
            ResolveDriven();

            if (targetTransform == null)
            {
                Debug.LogWarning(name + " 的 DispTransformToTarget 没有可用的 targetTransform", this);
                OnEndShow();
                return;
            }

            if (poseReference == null)
            {
                Debug.LogWarning(name + " 的 DispTransformToTarget.Show 传入的姿态参考为空", this);
                OnEndShow();
                return;
            }

            // Taken only after a name change cleared it, so the cache holds the pose from before
            // this object was first aligned.
            if (!hasOriPose)
            {
                CacheOriginalPose();
            }

            // Kills tweens on the driven transform, including an earlier sequence, because that
            // sequence uses it as its target. A sequence killed this way does not run its
            // OnComplete, so its OnEndShow is skipped.
            targetTransform.DOKill();

            // When no flag is set, ApplyImmediate changes nothing, but OnEndShow still fires at
            // once instead of waiting on an empty sequence.
            if (duration <= 0f || (!alignPos && !alignRot && !alignScale))
            {
                ApplyImmediate(poseReference);
                OnEndShow();
                return;
            }

            // Join runs each tween from time zero, so position, rotation and scale all finish
            // together after duration seconds.
            Sequence sequence = DOTween.Sequence().SetTarget(targetTransform);
            if (alignPos)
            {
                sequence.Join(targetTransform.DOMove(poseReference.position, duration));
            }
            if (alignRot)
            {
                sequence.Join(targetTransform.DORotateQuaternion(poseReference.rotation, duration));
            }
            if (alignScale)
            {
                sequence.Join(targetTransform.DOScale(poseReference.localScale, duration));
            }

            // OnEndShow for the animated path fires only here, when the whole sequence completes.
            sequence.OnComplete(() =>
            {
                OnEndShow();
            });
        }

        void ApplyImmediate(Transform poseReference)
        {
            if (alignPos)
            {
                targetTransform.position = poseReference.position;
            }
            if (alignRot)
            {
                targetTransform.rotation = poseReference.rotation;
            }
            if (alignScale)
            {
                targetTransform.localScale = poseReference.localScale;
            }
        }

        /// <summary>
        /// All three cached values are restored whatever the align flags are, and scale is restored
        /// as localScale, matching how it was cached.
        /// </summary>
        public override void Reset()
        {
            if (targetTransform != null)
            {
                targetTransform.DOKill();
            }

            if (targetTransform == null || !hasOriPose)
            {
                return;
            }

            targetTransform.position = oriPosition;
            targetTransform.rotation = oriRotation;
            targetTransform.localScale = oriLocalScale;
        }
    }
}

/*
 * Drives one transform (the source) toward a point defined relative to another (the target) and
 * keeps it aimed at a second offset point, once per frame in Update. Start or Show first resolves
 * both transforms, falling back to name lookup, and the source also falls back to this object.
 * They then cache the source's first pose and set the following flag. Update reads that flag and
 * both transforms and moves only while all three are present. Offsets use the target's right and
 * forward flattened onto a reference plane, so the target's pitch and roll do not tilt the follow
 * point. Stop only clears the flag, while Reset also puts the source back at the cached pose.
 */
using UnityEngine;

namespace Wormhole
{
    public class DispTransformToFollow : DisplayBase
    {
        [Header("勾选则在 Start 后立即开始跟随")]
        public bool followAtBeginning = true;

        [Header("跟随者（主动移动的物体）；为空则按名称查找，再找不到则用自身")]
        public Transform sourceTransform;

        [Header("sourceTransform 为空时，用 GameObject.Find 按该名字查找（仅能找到激活物体）")]
        public string sourceTransformName;

        [Header("被跟随的目标物体")]
        public Transform targetFollowedTransform;

        [Header("targetFollowedTransform 为空时，用 GameObject.Find 按该名字查找（仅能找到激活物体）")]
        public string targetFollowedTransformName;

        [Header("参考平面；用其 up（本地坐标Y轴） 作为跟踪平面法线。为空则使用世界 up（世界坐标Y轴）")]
        public Transform basePlaneTransform;

        [Header("相对目标的跟随点偏移：X→目标 right（投影到平面），Y→平面 up，Z→目标 forward（投影到平面）")]
        public Vector3 posOffset = Vector3.zero;

        [Header("LookAt 瞄准点相对目标的偏移（坐标系含义同 posOffset）")]
        public Vector3 lookingAtPointOffset = Vector3.zero;

        [Header("跟随速度（越大越快）；≤0 表示瞬间对齐")]
        public float speed = 5f;

        public string TargetTransformName
        {
            get { return targetFollowedTransformName; }
            // Clearing the cached transform makes the next Show or Start look the target up by the
            // new name. Until then, CanFollow fails and Update does nothing.
            set { targetFollowedTransformName = value; targetFollowedTransform = null; }
        }

        /// <summary>
        /// Set only after a successful resolve; Update checks it together with CanFollow each
        /// frame.
        /// </summary>
        bool following;
        Vector3 oriPosition;
        Quaternion oriRotation;
        /// <summary>
        /// Guards Reset so it never writes an uninitialised pose back onto the source.
        /// </summary>
        bool hasOriPose;
        /// <summary>
        /// Squared length below which a projected axis counts as lying along the plane normal.
        /// </summary>
        const float MinProjectedSqrMag = 1e-6f;

        /// <summary>
        /// Resolve runs before caching because CacheOriginalPose reads sourceTransform. A missing
        /// target only skips auto-follow; a later Show can still start it.
        /// </summary>
        void Start()
        {
            ResolveSource();
            ResolveTarget();
            CacheOriginalPose();

            if (followAtBeginning && CanFollow())
            {
                following = true;
            }
        }

        /// <summary>
        /// After this the source is the assigned transform, or the named object, or this object's
        /// own transform, in that order of preference.
        /// </summary>
        void ResolveSource()
        {
            if (sourceTransform != null)
            {
                return;
            }
            if (!string.IsNullOrEmpty(sourceTransformName))
            {
                GameObject go = GameObject.Find(sourceTransformName);
                if (go != null)
                {
                    sourceTransform = go.transform;
                }
            }
            if (sourceTransform == null)
            {
                sourceTransform = transform;
            }
        }

        /// <summary>
        /// Unlike ResolveSource there is no fallback, so the target can stay null and CanFollow
        /// then blocks following.
        /// </summary>
        void ResolveTarget()
        {
            if (targetFollowedTransform != null)
            {
                return;
            }
            if (string.IsNullOrEmpty(targetFollowedTransformName))
            {
                return;
            }
            GameObject go = GameObject.Find(targetFollowedTransformName);
            if (go != null)
            {
                targetFollowedTransform = go.transform;
            }
        }

        void CacheOriginalPose()
        {
            if (sourceTransform == null)
            {
                hasOriPose = false;
                return;
            }
            oriPosition = sourceTransform.position;
            oriRotation = sourceTransform.rotation;
            hasOriPose = true;
        }

        bool CanFollow()
        {
            return sourceTransform != null && targetFollowedTransform != null;
        }

        /// <summary>
        /// 开始跟随：会先解析 source / target（含 Find），并在尚未缓存原始位姿时按当前 source 缓存；无激活物体则跳过跟随。
        /// </summary>
        public void Show()
        {
            OnStartShow();
            ResolveSource();
            ResolveTarget();

            if (!CanFollow())
            {
                Debug.LogWarning(name + " 的 DispTransformToFollow 缺少 source 或 target，无法跟随", this);
                following = false;
                OnEndShow();
                return;
            }

            // The pose is cached once, so Reset returns to where the source stood at the first
            // cache and not where a later Show found it.
            if (!hasOriPose)
            {
                CacheOriginalPose();
            }

            following = true;
            OnEndShow();
        }

        /// <summary>
        /// 设置运行时跟随目标并开始跟随。
        /// </summary>
        public void Show(Transform targetPoseTransform)
        {
            OnStartShow();
            ResolveSource();
            if (sourceTransform == null)
            {
                Debug.LogWarning(name + " 的 DispTransformToFollow 没有可用的 sourceTransform", this);
                following = false;
                OnEndShow();
                return;
            }

            if (targetPoseTransform == null)
            {
                Debug.LogWarning(name + " 的 DispTransformToFollow.Show 传入的目标为空", this);
                following = false;
                OnEndShow();
                return;
            }

            // The passed transform replaces any inspector or name-resolved target for all later
            // frames.
            targetFollowedTransform = targetPoseTransform;
            if (!hasOriPose)
            {
                CacheOriginalPose();
            }
            following = true;
            OnEndShow();
        }

        /// <summary>
        /// 停止跟随，但保留已开始的显示状态（不触发 OnEndShow）。
        /// </summary>
        public void Stop()
        {
            following = false;
        }

        void Update()
        {
            if (!following || !CanFollow())
            {
                return;
            }

            // The plane normal is re-read every frame, so rotating basePlaneTransform changes the
            // follow axes live.
            Vector3 planeUp = basePlaneTransform != null ? basePlaneTransform.up : Vector3.up;
            Vector3 worldTargetPos = ComputeOffsetPoint(targetFollowedTransform, posOffset, planeUp);
            Vector3 worldAimPos = ComputeOffsetPoint(targetFollowedTransform, lookingAtPointOffset, planeUp);

            // Lerp with t = deltaTime × speed closes a fixed fraction of the remaining gap per
            // frame. For example, speed 5 at 0.02 s per frame moves 10% of the distance each
            // frame. Once t reaches 1 it snaps.
            if (speed > 0f)
            {
                sourceTransform.position = Vector3.Lerp(sourceTransform.position, worldTargetPos, Time.deltaTime * speed);
            }
            else
            {
                sourceTransform.position = worldTargetPos;
            }

            // Aiming happens after the move so the look direction uses this frame's position. The
            // plane normal serves as the up hint, so the roll stays level with the plane.
            sourceTransform.LookAt(worldAimPos, planeUp);
        }

        /// <summary>
        /// Builds the point as target position plus offset.x along flattened right, offset.y along
        /// the plane normal and offset.z along flattened forward. For example, offset (0, 2, -3)
        /// gives a point 2 units above the target and 3 behind it on the plane, whatever the
        /// target's pitch.
        /// </summary>
        static Vector3 ComputeOffsetPoint(Transform target, Vector3 offset, Vector3 planeUp)
        {
            Vector3 rightAxis = ProjectOnPlaneNormalized(target.right, planeUp);
            Vector3 forwardAxis = ProjectOnPlaneNormalized(target.forward, planeUp);

            return target.position
                + rightAxis * offset.x
                + planeUp.normalized * offset.y
                + forwardAxis * offset.z;
        }

        static Vector3 ProjectOnPlaneNormalized(Vector3 vector, Vector3 planeNormal)
        {
            Vector3 projected = Vector3.ProjectOnPlane(vector, planeNormal);
            // If the target's axis points almost along the normal, for example forward straight
            // up, the axis becomes zero and that offset component is dropped rather than
            // normalising a near-zero vector.
            if (projected.sqrMagnitude < MinProjectedSqrMag)
            {
                return Vector3.zero;
            }
            return projected.normalized;
        }

        /// <summary>
        /// Stops following first so Update cannot move the source off the restored pose. It
        /// restores both world position and rotation.
        /// </summary>
        public override void Reset()
        {
            following = false;

            if (sourceTransform == null || !hasOriPose)
            {
                return;
            }

            sourceTransform.position = oriPosition;
            sourceTransform.rotation = oriRotation;
        }
    }
}

/*
 * Drag trigger that must be moved across a set of path colliders. While held, the object follows
 * the ray's hit point whenever that point lands on a path collider, and that collider is marked as
 * passed. Off the path, the object either keeps following at its last depth along the ray or, when
 * overSeriously is set, fails and returns to its start. On release ExecuteTrigger runs only if the
 * drag was not cut short. JudgeSpecialCondition docks or hides the object when every collider was
 * passed, and otherwise fails.
 */
using UnityEngine;
using UnityEngine.Events;

namespace SpacePlayer
{

    public class CommonHoldableTriggerForPath : CommonHoldableTrigger
    {
        [Header("目标碰撞体序列，按顺序碰撞完所有指定的碰撞体即判定为成功")]
        public Collider[] pathColliders;
        /// <summary> 是否已经经过指定的碰撞体,用于判定是否经过了所有定义好的碰撞体，
        /// 注意列表中的碰撞体顺序要和pathColliders的顺序一致
        /// </summary>
        bool[] overTargetColliders;
        [Header("路径全部掠过后，是否停留在某个参考物体的位置上，为空则本物体消失")]
        public Transform targetPoseRefTran;
        [Header("是否要求拖拽过程中始终严格限制在目标碰撞体范围内，true则任意时刻脱离targetColliders就中止拖动，false的话只要碰过即可，不管中间过程")]
        public bool overSeriously = false;
        [Header("没有严格在碰撞体范围内造成错误时的提示信息,置空则程序自行提示")]
        public string wrongMsgNotOverSeriously = "";
        [Header("是否严格要求在路径最末端的碰撞体上松开手，true的话不在最末碰撞体松手都算失败")]
        public bool releaseAtEndSeriously = false;
        [Header("没有严格在最末端碰撞体上松开手所造成错误时的提示信息,置空则程序自行提示")]
        public string wrongMsgNotReleaseAtEnd = "";
        [Header("拖动失败触发的事件")]
        public UnityEvent failedEvent;
        float distanceWnFuncBtnDown;//按下按钮时和父级的距离
        /// <summary>
        /// True only from press until the end of the first hold frame, so that frame never counts
        /// as leaving the path.
        /// </summary>
        bool overSelf;

        protected override void Awake()
        {
            base.Awake();
            overTargetColliders = new bool[pathColliders.Length];
        }

        #region 路径拖尾特效的代码
        [Header("路径拖尾材质")]
        public Material pathTrailMaterial;

        public float trailWidth = 0.2f;
        private TrailRenderer trailRender;//拖尾 trailrender
        #endregion
        protected override void OnStartDraggingTrigger(Hand hand)
        {
            IgnoreCols();
            // Rebuilt on every drag start so that marks from an earlier attempt never count; it
            // stays index-aligned with pathColliders.
            overTargetColliders = new bool[pathColliders.Length];
            // Depth of the object along the ray root's forward axis. Off-path frames use it to
            // keep the object at the same distance along the ray.
            distanceWnFuncBtnDown = hand.myRayRootTran.InverseTransformPoint(this.transform.position).z;
            #region 路径拖尾特效的代码
            if (pathTrailMaterial != null)
            {
                // The TrailRenderer is added once and reused; later drags only re-enable it and
                // reassign the material. Its end color is fully transparent, so the trail fades
                // over its 2 second life.
                if (trailRender == null)
                {
                    trailRender = this.gameObject.AddComponent<TrailRenderer>();
                    trailRender.startWidth = trailWidth;
                    trailRender.endWidth = trailWidth / 2;
                    trailRender.endColor = new Color(0, 0, 0, 0);
                    trailRender.time = 2;
                }

                trailRender.enabled = true;
                trailRender.material = pathTrailMaterial;
            }
            #endregion
            overSelf = true;
        }

        protected override void OnHoldingTrigger(Hand hand)
        {
            if (dragStage != DraggableStage.IsDragging)
            {
                return;//已中断，松开之前不再响应
            }
            if (IsOverDefinedPath(hand))
            {
                // Eases toward the hit point with factor deltaTime*10 instead of jumping, and
                // refreshes the stored depth for later off-path frames.
                this.transform.position = Vector3.Lerp(this.transform.position, hand.HitInfo.point, Time.deltaTime * 10);
                distanceWnFuncBtnDown = hand.myRayRootTran.InverseTransformPoint(this.transform.position).z;
            }
            else
            {
                if (!overSelf)
                {
                    if (overSeriously)
                    {
                        TipsWinManager.Instance?.ShowTips("超出要求的路径范围,触发器回到了原位。", 0f);
                        failedEvent?.Invoke();
                        // UnholdMe sets dragStage to Initial, so later hold frames return early
                        // and OnEndDrag skips ExecuteTrigger.
                        UnholdMe();//中途中断了
                    }
                    else
                    {
                        // Point on the ray at the depth last recorded on the path, so the object
                        // keeps its distance from the hand.
                        Vector3 mousePosRayPos = hand.GetPoint(distanceWnFuncBtnDown);
                        this.transform.position = Vector3.Lerp(this.transform.position, mousePosRayPos, Time.deltaTime * 10);//中途偏离依然可以继续
                    }
                }
            }
            overSelf = false;
        }

        //判断有没有拿着物体掠过了碰撞体（也应该是在正确路线上）
        bool IsOverDefinedPath(Hand _hand)
        {
            // Only the first pathColliders entry equal to the hit collider is marked, so a
            // duplicate later in the array stays unmarked.
            if (_hand.hittingObj)
            {
                for (int i = 0, length = pathColliders.Length; i < length; i++)
                {
                    if (_hand.HitInfo.collider == pathColliders[i])
                    {
                        overTargetColliders[i] = true;
                        return true;
                    }
                }
                return false;
            }
            else
            {
                return false;
            }
        }

        protected override void OnEndDrag(Hand hand)
        {
            ActiveCols();
            if (dragStage == DraggableStage.IsDragging)
            {
                ExecuteTrigger(hand);
            }
        }

        /// <summary> 判断完成额外目标要求的代码
        /// </summary>
        protected override bool JudgeSpecialCondition(Hand hand)
        {
            // On success with a reference transform, the object is parented to it with zero local
            // position and rotation; with no reference it is hidden.
            if (IsFinishingDefinedPath(hand))
            {
                if (targetPoseRefTran != null)
                {
                    this.transform.SetParent(targetPoseRefTran);
                    this.transform.localPosition = Vector3.zero;
                    this.transform.localEulerAngles = Vector3.zero;
                }
                else
                {
                    HideBody();

                }
                return true;
            }
            else
            {
                TipsWinManager.Instance?.ShowTips("该位置不是该物体的目标终点位置，物体回到原位了。", 0f);
                failedEvent?.Invoke();
                UnholdMe();
                return false;
            }
        }

        /// <summary>
        /// Succeeds only when the ray is hitting something at release, pathColliders is non-empty
        /// and every entry was marked during the drag. With releaseAtEndSeriously, the hit collider
        /// must also be the last entry.
        /// </summary>
        bool IsFinishingDefinedPath(Hand _hand)
        {
            if (_hand.hittingObj)
            {
                if (pathColliders.Length > 0)
                {
                    for (int i = 0, length = overTargetColliders.Length; i < length; i++)
                    {
                        if (!overTargetColliders[i])
                        {
                            return false;
                        }
                    }
                    if (releaseAtEndSeriously)
                    {
                        if (_hand.HitInfo.collider == pathColliders[pathColliders.Length - 1])
                        {
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else
                    {
                        return true;
                    }
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        protected override void OnExecuteTrigger()
        {
            base.OnExecuteTrigger();
        }
    }
}

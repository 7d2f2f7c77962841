/*
 * Base for interactive triggers in a resource. A subclass calls ExecuteTrigger with the acting
 * Hand; it is gated by JudgeSpecialCondition and then runs OnExecuteTrigger, which by default
 * invokes triggerEvent. Drag-type subclasses pair IgnoreCols and ActiveCols around a hold through
 * the shared ignoredCols list, so only colliders this class turned off are turned back on.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace SpacePlayer
{
    /// <summary>
    /// 资源中可交互触发器的基类：手完成点击、按住、拖拽等操作后调用ExecuteTrigger，
    /// 满足条件时执行触发（triggerEvent，可绑定各类SpaceSrc行为的Execute等）
    /// </summary>
    public abstract class SpaceSrcBaseTrigger : Actor
    {
        [Header("触发时执行的事件")]
        public UnityEvent triggerEvent;

        /// <summary>
        /// 按住本触发器时是否暂停鼠标旋转视角（拖拽类触发器为true）
        /// </summary>
        protected bool pausingMouseRotViewWhenHolding;

        //拖拽时被临时关闭的碰撞体
        readonly List<Collider> ignoredCols = new List<Collider>();

        /// <summary>
        /// Empty virtual hooks, so subclasses can override them and still call base.
        /// </summary>
        protected virtual void Awake()
        {
        }

        protected virtual void Update()
        {
        }

        /// <summary>
        /// 执行触发：满足特殊条件时才执行
        /// </summary>
        protected void ExecuteTrigger(Hand hand)
        {
            if (!JudgeSpecialCondition(hand))
            {
                return;
            }
            OnExecuteTrigger();
        }

        /// <summary>
        /// 触发前需要额外满足的条件，默认无条件
        /// </summary>
        protected virtual bool JudgeSpecialCondition(Hand hand)
        {
            return true;
        }

        /// <summary>
        /// 触发时执行的内容
        /// </summary>
        protected virtual void OnExecuteTrigger()
        {
            triggerEvent?.Invoke();
        }

        /// <summary>
        /// 关闭自身及子物体上开启的碰撞体，拖拽时手的射线可以穿过本物体碰到后面的物体
        /// </summary>
        protected void IgnoreCols()
        {
            // Without the includeInactive argument, colliders on inactive children are not
            // touched.
            foreach (Collider col in GetComponentsInChildren<Collider>())
            {
                // Only colliders that were on get recorded, so ones already disabled stay off
                // after ActiveCols.
                if (col.enabled)
                {
                    col.enabled = false;
                    ignoredCols.Add(col);
                }
            }
        }

        /// <summary>
        /// 重新开启IgnoreCols关闭的碰撞体
        /// </summary>
        protected void ActiveCols()
        {
            foreach (Collider col in ignoredCols)
            {
                // Colliders destroyed during the drag compare equal to null under Unity and are
                // skipped.
                if (col != null)
                {
                    col.enabled = true;
                }
            }
            // Clearing makes a second ActiveCols call do nothing.
            ignoredCols.Clear();
        }

        /// <summary>
        /// 隐藏本物体的外观：关闭自身及子物体的渲染器和碰撞体，脚本仍然运行
        /// </summary>
        protected void HideBody()
        {
            foreach (Renderer rd in GetComponentsInChildren<Renderer>())
            {
                rd.enabled = false;
            }
            foreach (Collider col in GetComponentsInChildren<Collider>())
            {
                col.enabled = false;
            }
            // Clearing stops a later ActiveCols from re-enabling colliders that HideBody just
            // turned off.
            ignoredCols.Clear();
        }
    }
}

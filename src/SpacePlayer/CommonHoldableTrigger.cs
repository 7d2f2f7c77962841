/*
 * Abstract base for drag-style triggers. It turns the function button's press, hold and release
 * into start, holding and end callbacks for subclasses. The current hand is kept in curHand.
 * dragStage is IsDragging after a press, Done after a release, and Initial after UnholdMe, which
 * lets subclasses tell a drag that was cut short from a normal one.
 */
using UnityEngine;
using UnityEngine.Events;

namespace SpacePlayer
{
    /// <summary>
    /// 该脚本通用性强，是TransparentMovableTrigger用来拖拽物体的脚本的通用基础脚本，
    /// 通用化是为了不同的物体拖拽可以定制各自的拖拽方式
    /// </summary>
    public abstract class CommonHoldableTrigger : SpaceSrcBaseTrigger
    {
        protected Hand curHand;
        internal DraggableStage dragStage;

        protected override void Awake()
        {
            base.Awake();
            // Sets the base flag pausingMouseRotViewWhenHolding for every holdable subclass.
            base.pausingMouseRotViewWhenHolding = true;
        }

        public override void DoWnFuncBtnDn(Hand hand)
        {
            base.DoWnFuncBtnDn(hand);
            // OnStartDraggingTrigger runs before curHand and dragStage are set, so inside it
            // dragStage still holds its previous value.
            OnStartDraggingTrigger(hand);
            this.curHand = hand;
            dragStage = DraggableStage.IsDragging;
        }

        public override void DoWnFuncBtnHold(Hand hand)
        {
            base.DoWnFuncBtnHold(hand);
            OnHoldingTrigger(hand);
        }

        public override void DoWnFuncBtnUp(Hand hand)
        {
            base.DoWnFuncBtnUp(hand);
            // OnEndDrag runs before dragStage becomes Done, so a subclass can still see Initial if
            // UnholdMe interrupted the drag.
            OnEndDrag(hand);
            curHand = null;
            dragStage = DraggableStage.Done;
        }

        /// <summary>
        /// 被hold住时开始拖拽时有所反应
        /// </summary>
        protected abstract void OnStartDraggingTrigger(Hand hand);
        /// <summary>
        /// 被hold住时过程中有所反应
        /// </summary>
        protected abstract void OnHoldingTrigger(Hand hand);
        /// <summary>
        /// 停止被hold时处理
        /// </summary>
        protected abstract void OnEndDrag(Hand hand);
        /// <summary>
        /// 取消被hold住的状态，重置物体属性和坐标状态
        /// </summary>
        protected virtual void UnholdMe()
        {
            BackToOri(false); //不同的对象需要重写不同的归位方法
            curHand = null;
            //允许再次拾取
            dragStage = DraggableStage.Initial;
        }
    }
}

/*
 * Base for objects a Hand acts on: Hand calls the virtual event methods and subclasses override
 * the ones they need. It also keeps an original parent and local pose, recorded in Start unless a
 * function-key press recorded it first, and BackToOri restores that pose either at once or with
 * DOTween moves.
 */
using UnityEngine;
using DG.Tweening;

namespace SpacePlayer
{
    /// <summary>
    /// 手（Hand）可以交互的物体的基类：射线进入/离开、功能键和菜单键的按下/按住/抬起、双击、选中/取消选中，
    /// 都由Hand调用这里的虚方法，各类物体按需重写。
    /// 同时记住物体的原位（父级和本地位姿），被抓取、拆分或拖拽之后可以通过BackToOri归位
    /// </summary>
    public class Actor : MonoBehaviour
    {
        //原位：父级与本地位置、旋转、缩放
        Transform oriParent;
        Vector3 oriLocalPosition;
        Quaternion oriLocalRotation = Quaternion.identity;
        Vector3 oriLocalScale = Vector3.one;
        /// <summary>
        /// Set by RecordOri; until then BackToOri does nothing, so an actor that has neither
        /// started nor been pressed stays where it is.
        /// </summary>
        bool oriRecorded;

        //归位动画时长，与Hand把物体移到手前方的时长一致
        const float backToOriDuration = 0.3f;

        protected virtual void Start()
        {
            if (!oriRecorded)
            {
                RecordOri();
            }
        }

        /// <summary>
        /// 记录当前的父级和本地位姿作为原位
        /// </summary>
        protected void RecordOri()
        {
            oriParent = transform.parent;
            oriLocalPosition = transform.localPosition;
            oriLocalRotation = transform.localRotation;
            oriLocalScale = transform.localScale;
            oriRecorded = true;
        }

        /// <summary>
        /// 回到原位（被按住、抓取时所在的父级和位姿）
        /// </summary>
        /// <param name="smooth">true则用动画移回，false则立即复位</param>
        public virtual void BackToOri(bool smooth)
        {
            if (!oriRecorded)
            {
                return;
            }
            transform.DOKill();//停止正在进行的移动（如移到手前方的动画）
            // Reparents while keeping the world pose, so the smooth path starts from where the
            // object is now and moves into place.
            transform.SetParent(oriParent, true);
            if (smooth)
            {
                transform.DOLocalMove(oriLocalPosition, backToOriDuration);
                // DORotateQuaternion tweens the world rotation, so the recorded local rotation is
                // turned into world space through the original parent; with no parent, local and
                // world are the same.
                transform.DORotateQuaternion(oriParent != null ? oriParent.rotation * oriLocalRotation : oriLocalRotation, backToOriDuration);
                transform.DOScale(oriLocalScale, backToOriDuration);
            }
            else
            {
                // Local values are set after reparenting, so the pose matches the recorded one
                // relative to the original parent.
                transform.localPosition = oriLocalPosition;
                transform.localRotation = oriLocalRotation;
                transform.localScale = oriLocalScale;
            }
        }

        /// <summary>
        /// 手的射线进入本物体
        /// </summary>
        public virtual void DoWnHandEnter(Hand hand) { }
        /// <summary>
        /// 手的射线离开本物体
        /// </summary>
        public virtual void DoWnHandExit(Hand hand) { }

        /// <summary>
        /// 功能键在本物体上按下：此刻的位姿即为归位时的原位
        /// </summary>
        public virtual void DoWnFuncBtnDn(Hand hand)
        {
            // An override that does not call this base method leaves the pose from Start as the
            // one BackToOri returns to.
            RecordOri();
        }
        /// <summary>
        /// 功能键按住（按下时命中本物体，之后每帧调用，不论射线是否还在本物体上）
        /// </summary>
        public virtual void DoWnFuncBtnHold(Hand hand) { }
        /// <summary>
        /// 功能键抬起
        /// </summary>
        public virtual void DoWnFuncBtnUp(Hand hand) { }
        /// <summary>
        /// 功能键双击
        /// </summary>
        public virtual void DoWnFuncBtnDoubleClick(Hand hand) { }

        /// <summary>
        /// 菜单键在本物体上按下
        /// </summary>
        public virtual void DoWnMenuBtnDn(Hand hand) { }
        /// <summary>
        /// 菜单键按住
        /// </summary>
        public virtual void DoWnMenuBtnHold(Hand hand) { }
        /// <summary>
        /// 菜单键在同一物体上按下并抬起
        /// </summary>
        public virtual void DoWnMenuBtnUp(Hand hand) { }

        /// <summary>
        /// 被手选中
        /// </summary>
        public virtual void Select(Hand hand) { }
        /// <summary>
        /// 被手取消选中
        /// </summary>
        public virtual void Unselect(Hand hand) { }
    }
}

/*
 * Turns the object while the function button is held. Horizontal hand movement yaws it about its
 * own up axis, and vertical movement pitches it about the head's right axis, with the accumulated
 * pitch kept inside rotationLimit. Press starts the drag, Update stops it once the hand reports
 * the button up, and release runs ExecuteTrigger.
 */
using UnityEngine;

namespace SpacePlayer
{
    public class CommonRotatableTrigger : SpaceSrcBaseTrigger
    {
        // 可绕自身X和Y轴旋转的触发器，实际工程中绕物体本身pivot
        float pitchAngle;
        public Vector2 rotationSpeed = new Vector2(20, 20); //绕自身Y轴(即自身上方向，里外拖动)和X轴（即自身右方向，左右拖动）旋转的角度
        public Vector2 rotationLimit = new Vector2(-80, 80); //绕自身X轴旋转角度范围
        //按钮按下，放开，滑动均可以进行操作
        private bool isDragging = false;
        private Hand myHand;//使用过的手柄

        public override void DoWnFuncBtnDn(Hand hand)
        {
            base.DoWnFuncBtnDn(hand);
            isDragging = true;
            myHand = hand;
        }

        protected override void Update()
        {

            base.Update();
            if (myHand != null)
            {
                if (myHand.IsFuncButtonUp())
                {
                    isDragging = false;
                }
            }
            else
            {
                return;
            }

            if (isDragging)
            {
                this.transform.Rotate(transform.up, -myHand.handDelta.x * rotationSpeed.x * Time.deltaTime, Space.World);
                float offsetAngle = myHand.handDelta.y * rotationSpeed.y * Time.deltaTime;
                pitchAngle += offsetAngle;

                // A step that would push past a limit is dropped whole, not trimmed. Example:
                // limit 80, pitch 78 and step 5 give 83, so the step becomes 0 and pitch is
                // clamped to 80.
                if (pitchAngle > rotationLimit.y)
                    offsetAngle = Mathf.Min(offsetAngle, 0);
                else if (pitchAngle < rotationLimit.x)
                    offsetAngle = Mathf.Max(offsetAngle, 0);

                pitchAngle = Mathf.Clamp(pitchAngle, rotationLimit.x, rotationLimit.y);
                this.transform.Rotate(myHand.head.transform.right, offsetAngle, Space.World);

            }
        }

        public override void DoWnFuncBtnUp(Hand hand)
        {
            base.DoWnFuncBtnUp(hand);
            isDragging = false;
            ExecuteTrigger(hand);
        }


    }
}

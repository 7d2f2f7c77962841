/*
 * Drags the object within a constraint quad's plane. At press it records the object's position,
 * the hit point and a plane parallel to the quad through that point. Each hold frame moves the
 * object by how far the ray's crossing with that plane has moved, then projects it onto the quad.
 * It then clamps the object's quad-local X and Y to the limits and, if a snap size is set, snaps
 * them to a grid. Release restores colliders and runs ExecuteTrigger.
 */
using UnityEngine;

namespace SpacePlayer
{
    public class CommonHoldableTriggerForPosition : CommonHoldableTrigger
    {
        [Header("约束工作平面")]
        public Transform constraintQuadTransform;
        private Vector3 intersectPointBtwRayAndQuad;
        private Vector3 offsetPlanePivot;

        [Header("在工作平面上的X方向的约束范围，Min是起始值，Max终点值")]
        public Vector2 limitXMinMaxOnConstraintPlane;//在constraintQuadTransform上的X方向的约束范围，Min是起始值，Max终点值
        [Header("在工作平面上的Y方向的约束范围，Min是起始值，Max终点值")]
        public Vector2 limitYMinMaxOnConstraintPlane;//在constraintQuadTransform上的Y方向的约束范围，Min是起始值，Max终点值


        Vector3 posWnFuncBtnDown;
        Vector3 hitPointWnFuncBtnDown;

        [Header("拖动过程中，是否规整成一格一格的，此值为一格的尺寸。")]
        public float snapingValue = 0;
        float offsetXTempFromPivot;
        float offsetYTempFromPivot;

        protected override void Awake()
        {
            base.Awake();
            if (constraintQuadTransform != null)
            {
                // Keeps the quad's own scale from stretching its local coordinates, in which the
                // limits and snap size are measured.
                constraintQuadTransform.localScale = Vector3.one;
            }
        }
        protected override void OnStartDraggingTrigger(Hand hand)
        {

            IgnoreCols();
            if (constraintQuadTransform != null)
            {
                posWnFuncBtnDown = this.transform.position;
                hitPointWnFuncBtnDown = hand.HitInfo.point;
                // The hit point's quad-local Z gives a pivot whose plane lies parallel to the quad
                // and passes through the grabbed point.
                offsetPlanePivot = constraintQuadTransform.TransformPoint(new Vector3(0, 0, constraintQuadTransform.InverseTransformPoint(hand.HitInfo.point).z));

            }
        }

        protected override void OnHoldingTrigger(Hand hand)
        {
            if (constraintQuadTransform != null)
            {
                intersectPointBtwRayAndQuad = GeneralUtility.GetIntersectWithLineAndPlane(hand.myRayRootTran.position, hand.handRay != null ? hand.handRay.MyRay.direction : hand.myRayRootTran.forward, -constraintQuadTransform.forward, offsetPlanePivot);
                // Moving by the delta from the press hit keeps the grab offset, so the object
                // stays where it was relative to the ray's crossing.
                this.transform.position = posWnFuncBtnDown + (intersectPointBtwRayAndQuad - hitPointWnFuncBtnDown);
                Vector3 offset2Pivot = constraintQuadTransform.InverseTransformPoint(this.transform.position);
                // Zeroing quad-local Z puts the object onto the quad's own plane.
                offset2Pivot = new Vector3(offset2Pivot.x, offset2Pivot.y, 0);

                //在范围内约束
                float equalMin = Mathf.Min(limitXMinMaxOnConstraintPlane.x, limitXMinMaxOnConstraintPlane.y) / constraintQuadTransform.localScale.x;
                float equalMax = Mathf.Max(limitXMinMaxOnConstraintPlane.x, limitXMinMaxOnConstraintPlane.y) / constraintQuadTransform.localScale.x;
                if (offset2Pivot.x < equalMin)
                {
                    offset2Pivot = new Vector3(equalMin, offset2Pivot.y, 0);
                }
                if (offset2Pivot.x > equalMax)
                {
                    offset2Pivot = new Vector3(equalMax, offset2Pivot.y, 0);
                }

                equalMin = Mathf.Min(limitYMinMaxOnConstraintPlane.x, limitYMinMaxOnConstraintPlane.y) / constraintQuadTransform.localScale.y;
                equalMax = Mathf.Max(limitYMinMaxOnConstraintPlane.x, limitYMinMaxOnConstraintPlane.y) / constraintQuadTransform.localScale.y;
                if (offset2Pivot.y < equalMin)
                {
                    offset2Pivot = new Vector3(offset2Pivot.x, equalMin, 0);
                }
                if (offset2Pivot.y > equalMax)
                {
                    offset2Pivot = new Vector3(offset2Pivot.x, equalMax, 0);
                }

                if (snapingValue > 0)
                {
                    // The grid starts at the first limit value, not at the quad origin. Example:
                    // limits (-0.5, 0.5), snap 0.2 and x 0.13 give 0.63/0.2 = 3.15, rounded to 3,
                    // so x = -0.5 + 0.6 = 0.1.
                    offsetXTempFromPivot = limitXMinMaxOnConstraintPlane.x + (Mathf.RoundToInt(((offset2Pivot.x - limitXMinMaxOnConstraintPlane.x) / snapingValue)) * snapingValue);//重定义之后0点的坐标，需要+start
                    offsetYTempFromPivot = limitYMinMaxOnConstraintPlane.x + (Mathf.RoundToInt(((offset2Pivot.y - limitYMinMaxOnConstraintPlane.x) / snapingValue)) * snapingValue);//重定义之后0点的坐标，需要+start
                }
                else
                {
                    offsetXTempFromPivot = offset2Pivot.x;
                    offsetYTempFromPivot = offset2Pivot.y;
                }
                offset2Pivot = new Vector3(offsetXTempFromPivot, offsetYTempFromPivot, 0);
                this.transform.position = constraintQuadTransform.TransformPoint(offset2Pivot);
            }
        }

        protected override void OnEndDrag(Hand hand)
        {
            ActiveCols();
            ExecuteTrigger(hand);
        }

        protected override void OnExecuteTrigger()
        {
            base.OnExecuteTrigger();
        }
    }
}

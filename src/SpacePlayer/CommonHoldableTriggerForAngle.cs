/*
 * Rotates the object about a constraint quad's normal as the hand's ray sweeps across a plane
 * parallel to that quad. Each hold frame adds the signed angle between the previous and current
 * object-to-ray vectors to an accumulator. It then applies that angle in snap steps clamped to the
 * angle limits. Release restores colliders and runs ExecuteTrigger.
 */
using UnityEngine;

namespace SpacePlayer
{
    public class CommonHoldableTriggerForAngle : CommonHoldableTrigger
    {

        [Header("约束工作平面")]
        public Transform constraintQuadTransform;
        private Vector3 intersectPointBtwRayAndQuad;
        private Vector3 offsetPlanePivot;

        [Header("绕工作平面的Normal旋转角度的约束范围")]
        public Vector2 limitAngleMinMaxAroundNormal;// 在constraintQuadTransform上的约束角度的起始和终点值

        private Vector3 holdPoint;//交互物体上的hold点
        float offsetAngleTemp;
        /// <summary>
        /// Total rotation applied so far. It is not reset at press, so the limits apply to the
        /// object's cumulative turn across drags.
        /// </summary>
        float totalOffsetAngle;

        [Header("转动过程中，每一格的转动角度值")]
        public float snapingAngleValue = 1;

        protected override void Awake()
        {
            base.Awake();
            if (constraintQuadTransform != null)
            {
                constraintQuadTransform.localScale = Vector3.one;
            }
        }
        protected override void OnStartDraggingTrigger(Hand hand)
        {
            IgnoreCols();
            if (constraintQuadTransform != null)
            {
                // A point on the quad's local Z axis at the hit point's depth. The drag plane
                // through it is parallel to the quad and passes through the grab point.
                offsetPlanePivot = constraintQuadTransform.TransformPoint(new Vector3(0, 0, constraintQuadTransform.InverseTransformPoint(hand.HitInfo.point).z));
                holdPoint = GeneralUtility.GetIntersectWithLineAndPlane(hand.myRayRootTran.position, hand.handRay != null ? hand.handRay.MyRay.direction : hand.myRayRootTran.forward, -constraintQuadTransform.forward, offsetPlanePivot);
                holdPoint = holdPoint - this.transform.position;
                offsetAngleTemp = 0;
            }
        }

        protected override void OnHoldingTrigger(Hand hand)
        {
            if (constraintQuadTransform != null)
            {
                intersectPointBtwRayAndQuad = GeneralUtility.GetIntersectWithLineAndPlane(hand.myRayRootTran.position, hand.handRay != null ? hand.handRay.MyRay.direction : hand.myRayRootTran.forward, -constraintQuadTransform.forward, offsetPlanePivot);
                Vector3 curHoldPoint = intersectPointBtwRayAndQuad - this.transform.position;
                // Signed angle between the previous and current hold vectors. The cross product's
                // direction along the plane normal gives the sign, and Vector3.Angle gives the
                // size.
                offsetAngleTemp += (Vector3.Dot(Vector3.Cross(holdPoint, curHoldPoint - holdPoint), -constraintQuadTransform.forward) > 0 ? 1 : -1) * Vector3.Angle(holdPoint, curHoldPoint);

                if (Mathf.Abs(offsetAngleTemp) > snapingAngleValue && snapingAngleValue > 0)
                {
                    //round it to integer

                    float offsetAngleTempRound = Mathf.RoundToInt(offsetAngleTemp / snapingAngleValue) * snapingAngleValue;
                    // Example: with step 5, an accumulator of 7.3 rounds to 5. With a total of 28
                    // and limits (-30, 30), the target 33 is over the max, so only 2 degrees are
                    // applied.
                    float targetOffsetAngle = totalOffsetAngle + offsetAngleTempRound;

                    if (targetOffsetAngle < limitAngleMinMaxAroundNormal.x)
                    {
                        offsetAngleTempRound = limitAngleMinMaxAroundNormal.x - totalOffsetAngle;
                    }
                    else if (targetOffsetAngle > limitAngleMinMaxAroundNormal.y)
                    {
                        offsetAngleTempRound = limitAngleMinMaxAroundNormal.y - totalOffsetAngle;
                    }

                    // Only the applied amount is removed, so the remainder (2.3 in the example)
                    // carries into later frames.
                    offsetAngleTemp -= offsetAngleTempRound;
                    // Rotate works in local space by default, so the plane normal is first
                    // converted to a local direction.
                    this.transform.Rotate(this.transform.InverseTransformDirection(-constraintQuadTransform.forward), offsetAngleTempRound);
                    totalOffsetAngle += offsetAngleTempRound;
                }
                holdPoint = curHoldPoint;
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

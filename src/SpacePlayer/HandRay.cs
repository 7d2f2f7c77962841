/*
 * Casts the hand's ray each frame and draws its laser and hit marker. Hand.ParseHandInfo calls
 * JudgeRayCast, which gets the ray from Hand.CreateRay, casts it up to 100 units or a UI-imposed
 * limit, and copies the hit into Hand.HitInfo. LimitLaserDistance may be called several times per
 * frame to keep the nearest UI distance; SetLaserLine or SetLaserLinePart then size the laser from
 * the hit and that limit and reset the limit to -1, so a limit lasts for one draw. A limit set
 * before JudgeRayCast also shortens the raycast itself.
 */
using UnityEngine;

namespace SpacePlayer
{
    public class HandRay
    {
        private Hand myHand;
        //射线反射线
        protected Ray ray;
        /// <summary>
        /// 射线反射线
        /// </summary>
        public Ray MyRay => ray;
        public RaycastHit rayHitInfo;
        //激光射线最大值
        private float maxDist = 100f;
        //射线碰撞到的点
        private GameObject hitPointGObj;

        //激光射线线段
        private float laserThickness = 0.001f;
        /// <summary>
        /// Hit-marker size; the constructor resets it to five times the laser thickness.
        /// </summary>
        private float laserHitScale = 0.005f;
        private Transform laserLineTran;
        private LineRenderer laserLine;
        internal float laserLength;
        public bool hittingObj;

        /// <summary>
        /// 使射线长度不可超过UI距离（当手的射线碰到UI时，需要做相应限制，限制的值就是目标距离）
        /// </summary>
        private float distanceLimitByUI = -1;

        /// <summary>
        /// 射线反射线
        /// </summary>
        /// <param name="_myHand">发出该射线的手</param>
        /// <param name="width">激光射线的粗细</param>
        public HandRay(Hand _myHand, float width)
        {
            myHand = _myHand;
            laserThickness = width;
            // E.g. a width of 0.002 gives a marker scale of 0.01.
            laserHitScale = laserThickness * 5;
        }

        public bool JudgeRayCast()
        {
            ray = myHand.CreateRay();
            // A negative limit means no UI limit, so the full 100 units is used; the layer mask
            // argument restricts which colliders the ray can hit. On a miss rayHitInfo keeps a
            // distance of 0, which SetLaserLine treats as no hit.
            hittingObj = Physics.Raycast(ray, out rayHitInfo, (distanceLimitByUI < 0) ? maxDist : distanceLimitByUI, -1029);


            // Written on misses too, so the hand sees a null transform when nothing was hit.
            myHand.HitInfo = rayHitInfo;
            return hittingObj;
        }

        public void SetLaserLine()
        {
            if (distanceLimitByUI > 0)
            {//射线碰撞到UI
                // With both a UI limit and a hit, the nearer wins; e.g. a hit at 3 and UI at 1.5
                // gives a length of 1.5.
                if (rayHitInfo.distance > 0)
                {
                    laserLength = Mathf.Min(rayHitInfo.distance, distanceLimitByUI);
                }
                else laserLength = distanceLimitByUI;


                if (myHand.handRayLaserVisible) hitPointGObj.SetActive(true);
            }
            else
            {
                if (rayHitInfo.distance > 0)
                {
                    laserLength = rayHitInfo.distance;
                    if (myHand.handRayLaserVisible) hitPointGObj.SetActive(true);
                }
                else
                {
                    // A miss with no UI limit draws the full 100-unit laser and hides the marker.
                    laserLength = maxDist;
                    if (myHand.handRayLaserVisible) hitPointGObj.SetActive(false);
                }
            }

            if (myHand.handRayLaserVisible)
            {
                // The marker sits at the laser's end along the root's forward axis.
                hitPointGObj.transform.position = myHand.myRayRootTran.position + myHand.myRayRootTran.forward * laserLength;
                hitPointGObj.transform.forward = myHand.myRayRootTran.forward;

                switch (myHand.myHandRayLaserType)
                {
                    case HandRayLaserType.LineRender:
                        laserLine.enabled = true;
                        laserLine.SetPosition(1, new Vector3(0, 0, laserLength));
                        break;
                    case HandRayLaserType.Solid:
                        laserLineTran.gameObject.SetActive(true);
                        laserLineTran.localScale = new Vector3(laserThickness, laserThickness, laserLength);
                        // The solid laser is stretched along z by the length and centered at half
                        // the length, so it spans from the root to the end point.
                        laserLineTran.localPosition = new Vector3(0, 0, laserLength / 2);
                        break;
                    case HandRayLaserType.Part:
                        // Scales the marker with distance so it looks the same size as at 0.4
                        // units; e.g. thickness 0.002 at length 2 gives 0.01.
                        float r = laserThickness * laserLength / 0.4f;//保证其大小和长度1米的要求的大小一致
                        hitPointGObj.transform.localScale = new Vector3(r, r, r);
                        break;
                }


            }
            else
            {
                hitPointGObj.SetActive(false);
                if (myHand.myHandRayLaserType == HandRayLaserType.Solid)
                {
                    laserLineTran.gameObject.SetActive(false);
                }
                else if (myHand.myHandRayLaserType == HandRayLaserType.LineRender) laserLine.enabled = false;
            }

            // Clears the limit so a UI limit from this frame does not carry into the next one.
            distanceLimitByUI = -1;
        }

        public void LimitLaserDistance(float _distanceToUI)
        {
            // Negative distances are ignored; among several calls the smallest distance is kept.
            if (_distanceToUI < 0) return;
            if (distanceLimitByUI < 0)
            {
                distanceLimitByUI = _distanceToUI;
            }
            else
            {
                distanceLimitByUI = Mathf.Min(distanceLimitByUI, _distanceToUI);
            }
        }

        /// <summary>
        /// Same as SetLaserLine except the Part type leaves the marker's scale unchanged.
        /// </summary>
        public void SetLaserLinePart()
        {
            if (distanceLimitByUI > 0)
            {
                if (rayHitInfo.distance > 0)
                {
                    laserLength = Mathf.Min(rayHitInfo.distance, distanceLimitByUI);
                }
                else laserLength = distanceLimitByUI;


                if (myHand.handRayLaserVisible) hitPointGObj.SetActive(true);
            }
            else
            {
                if (rayHitInfo.distance > 0)
                {
                    laserLength = rayHitInfo.distance;
                    if (myHand.handRayLaserVisible) hitPointGObj.SetActive(true);
                }
                else
                {
                    laserLength = maxDist;
                    if (myHand.handRayLaserVisible) hitPointGObj.SetActive(false);
                }
            }

            if (myHand.handRayLaserVisible)
            {
                hitPointGObj.transform.position = myHand.myRayRootTran.position + myHand.myRayRootTran.forward * laserLength;
                hitPointGObj.transform.forward = myHand.myRayRootTran.forward;
                switch (myHand.myHandRayLaserType)
                {
                    case HandRayLaserType.Part:
                        break;
                    case HandRayLaserType.Solid:
                        laserLineTran.gameObject.SetActive(true);
                        laserLineTran.localScale = new Vector3(laserThickness, laserThickness, laserLength);
                        laserLineTran.localPosition = new Vector3(0, 0, laserLength / 2);
                        break;
                    case HandRayLaserType.LineRender:
                        laserLine.enabled = true;
                        laserLine.SetPosition(1, new Vector3(0, 0, laserLength));
                        break;
                }
            }
            else
            {
                hitPointGObj.SetActive(false);
                if (myHand.myHandRayLaserType == HandRayLaserType.Solid)
                {
                    laserLineTran.gameObject.SetActive(false);
                }
                else if (myHand.myHandRayLaserType == HandRayLaserType.LineRender) laserLine.enabled = false;
            }
            distanceLimitByUI = -1;
        }

    }
}

/*
 * Mouse-driven Hand. Initialize adds a MouseInput and moves the ray root onto the active
 * SpaceViewer; CreateRay picks the camera under the cursor according to the viewer's concrete
 * type; ParseHandInfo stores screen-space mouse data and decides which object counts as hit.
 * Without a viewer the ray comes through the root's own camera. Grabing places a transform at a
 * screen depth in front of that camera.
 */
using UnityEngine;
using System;

namespace SpacePlayer
{
    public class MouseHand : Hand
    {
        public Camera myHandCamera;

        private void Awake()
        {
        }

        public override void Initialize()
        {
            base.Initialize();

            // Assigned right after base.Initialize and before any ParseHandInfo, which needs
            // handInput.
            handInput = gameObject.AddComponent<MouseInput>();

            if (SpacePlayerManager.Instance.SpaceViewer != null)
            {
                myRayRootTran = SpacePlayerManager.Instance.SpaceViewer.transform;
            }
            // Returns null if the root has no Camera; CreateRay's fallback and Grabing both use
            // this camera.
            myHandCamera = myRayRootTran.GetComponent<Camera>();
        }
        public override Ray CreateRay()
        {
            if (SpacePlayerManager.Instance.SpaceViewer != null)
            {
                // Matches the full runtime type name, so subclasses of these viewers fall to the
                // default backward ray.
                switch (SpacePlayerManager.Instance.SpaceViewer.GetType().ToString())
                {
                    case "SpacePlayer.MultiSplitScreenViewer":
                        MultiSplitScreenViewer _multiSplitScreenViewer = SpacePlayerManager.Instance.SpaceViewer as MultiSplitScreenViewer;
                        for (int i = 0, imax = _multiSplitScreenViewer.splitJointScreenUnits.Length; i < imax; i++)
                        {
                            Vector3 _mousePos = Input.mousePosition;
                            // The code treats the cursor's z component as the display index,
                            // normalizing x and y by that display's size for the viewport-rect
                            // test.
                            Vector2 _vector2Pos = new Vector2(_mousePos.x / Display.displays[(int)_mousePos.z].systemWidth, _mousePos.y / Display.displays[(int)_mousePos.z].systemHeight);
                            // On any display other than renderingDisplayLeft the first iteration
                            // returns a ray from InteractiveCam.
                            if ((int)_mousePos.z == SpacePlayerManager.Instance.renderingDisplayLeft)
                            {
                                if (_multiSplitScreenViewer.splitJointScreenUnits[i].screenCam.rect.Contains(_vector2Pos))//判断鼠标的位置在哪个分屏的范围内
                                {
                                    return _multiSplitScreenViewer.splitJointScreenUnits[i].screenCam.ScreenPointToRay(new Vector3(_mousePos.x, _mousePos.y, 0));
                                }
                            }
                            else return SpacePlayerManager.Instance.InteractiveCam.ScreenPointToRay(new Vector3(_mousePos.x, _mousePos.y, 0));
                        }
                        //默认，后方
                        return new Ray(myRayRootTran.position, -myRayRootTran.forward);

                    case "SpacePlayer.MultiSmoothScreenViewer":
                        //射线的起点就是头影像的位置
                        //射线的方向就是头影像的方向
                        return new Ray(myRayRootTran.position, myRayRootTran.forward);

                    case "SpacePlayer.NonRectPartsInOneScreenViewer":
                        NonRectPartsInOneScreenViewer _nonRectPartsInOneScreenViewer = SpacePlayerManager.Instance.SpaceViewer as NonRectPartsInOneScreenViewer;
                        for (int i = 0, imax = _nonRectPartsInOneScreenViewer.subScreenUnits.Length; i < imax; i++)
                        {
                            Vector3 _mousePos = Input.mousePosition;
                            Vector2 _vector2Pos = new Vector2(_mousePos.x / Display.displays[(int)_mousePos.z].systemWidth, _mousePos.y / Display.displays[(int)_mousePos.z].systemHeight);
                            if ((int)_mousePos.z == SpacePlayerManager.Instance.renderingDisplayLeft)
                            {
                                // Only sub-screens whose camera rect contains the cursor are used;
                                // the first match returns.
                                if (_nonRectPartsInOneScreenViewer.subScreenUnits[i].subScreenCam.rect.Contains(_vector2Pos))
                                {
                                    return _nonRectPartsInOneScreenViewer.subScreenUnits[i].subScreenCam.ScreenPointToRay(new Vector3(_mousePos.x, _mousePos.y, 0));
                                }
                            }
                            else return SpacePlayerManager.Instance.InteractiveCam.ScreenPointToRay(new Vector3(_mousePos.x, _mousePos.y, 0));
                        }
                        // Backward-facing ray when no sub-screen contains the cursor.
                        return new Ray(myRayRootTran.position, -myRayRootTran.forward);//策略：默认向后，因为此时Hand不可见

                    default:
                        //默认射线的方向向后
                        return new Ray(myRayRootTran.position, -myRayRootTran.forward);
                }

            }
            // Only used when there is no SpaceViewer.
            return myHandCamera.ScreenPointToRay(Input.mousePosition);
        }

        /// <summary>
        /// Maps a screen point to a world point by bilinear interpolation between four corners,
        /// using the point as 0–1 fractions of the screen; e.g. the screen center returns the
        /// average of the four corners.
        /// </summary>
        public Vector3 GetWorldPositionFromScreenPoint(Camera cam, Vector3[] cornerPoints, Vector2 screenPoint)
        {
            Vector3 clipSpacePoint = new Vector3(screenPoint.x / Screen.width, screenPoint.y / Screen.height, 0);

            float depth = 1.0f; // set to an appropriate depth value

            Vector3 ndcPoint = new Vector3(clipSpacePoint.x * 2 - 1, clipSpacePoint.y * 2 - 1, -depth);

            Vector4 unprojectedPoint = cam.projectionMatrix.inverse * new Vector4(ndcPoint.x, ndcPoint.y, -1, 1);
            Vector4 worldSpacePoint = unprojectedPoint / unprojectedPoint.w;

            // 执行双线性插值
            Vector3 worldPoint;
            Vector3 p1 = cornerPoints[0];
            Vector3 p2 = cornerPoints[1];
            Vector3 p3 = cornerPoints[2];
            Vector3 p4 = cornerPoints[3];

            // x blends corners 0→1 and 2→3, then y blends those two results.
            Vector3 u = Vector3.Lerp(p1, p2, clipSpacePoint.x);
            Vector3 v = Vector3.Lerp(p3, p4, clipSpacePoint.x);
            worldPoint = Vector3.Lerp(u, v, clipSpacePoint.y);

            return worldPoint;
        }

        /// <summary>
        /// 最好在Render线程将数据解析出来
        /// </summary>
        public override void ParseHandInfo()
        {
            base.ParseHandInfo();
            handPos = Input.mousePosition;
            actPoint = Input.mousePosition;
            // On the press frame handDelta keeps its old value while preActPoint still moves, so
            // the first drag delta is measured from the press position.
            if (!IsFuncButtonDown())
            {
                handDelta = actPoint - preActPoint;
            }
            preActPoint = actPoint;

            // While the cursor is over UI nothing counts as hit, so hover and clicks on scene
            // objects pause.
            if (!overUI && HitInfo.transform != null)
            {
                gameObjectByHitting = HitInfo.transform.gameObject;
            }
            else
            {
                gameObjectByHitting = null;
            }
        }

        public override void ExecuteAction()
        {
            base.ExecuteAction();
        }

        public override void Grabing(Transform _transform, float bias = 0.2f, float biasY = 0.02f, float biasZ = 0.02f)
        {
            // Places _transform, taken as a child of the ray root, at the cursor bias units in
            // front of the camera, raised by a tenth of bias; e.g. bias 0.2 gives depth 0.2 and a
            // 0.02 lift.
            _transform.localPosition = myRayRootTran.InverseTransformPoint(myHandCamera.ScreenToWorldPoint(new Vector3(Input.mousePosition.x, Input.mousePosition.y, bias))) + new Vector3(0, bias * 0.1f, 0);
        }
    }
}

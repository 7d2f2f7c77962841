/*
 * Builds the output for a wall of flat screens joined side by side. It places the viewpoint at the
 * space's viewing pose. Each consecutive pair of world-space vertical edges then gets a child
 * camera aimed along that screen's normal, a viewport from camRects, and a MatrixEyes component
 * whose four corner transforms hang under the shared space pivot. The cameras are stored in
 * splitJointScreenUnits, which SetRendererCameraParam walks later, so InitializeViewerBody must
 * run before it.
 */
using System;
using UnityEngine;

namespace SpacePlayer
{
    /// <summary>
    /// 拼接屏的一个分屏单元：该分屏的渲染相机
    /// </summary>
    [Serializable]
    public class SplitJointScreenUnit
    {
        public Camera screenCam;
    }

    /// <summary>
    /// 多块平面屏拼接的渲染输出：每块屏一个相机，按屏幕四角做离轴投影，画到输出屏的camRects区域
    /// </summary>
    public class MultiSplitScreenViewer : SpacePlayerViewer
    {
        internal SplitJointScreenUnit[] splitJointScreenUnits;

        protected override void InitializeViewerBody(BaseSpace _space)
        {
            // 视点放在观看位置
            transform.localPosition = _space.cameraPosition;
            transform.localEulerAngles = _space.cameraLocalEulur;

            // 每块屏由相邻两条竖边（左、右）围成
            splitJointScreenUnits = new SplitJointScreenUnit[_space.screenEdgesInWorld.Count / 2];
            for (int i = 0; i < splitJointScreenUnits.Length; i++)
            {
                EdgeVector3 left = _space.screenEdgesInWorld[i * 2];
                EdgeVector3 right = _space.screenEdgesInWorld[i * 2 + 1];

                GameObject camGO = new GameObject("ScreenCam" + i);
                camGO.transform.SetParent(transform);
                camGO.transform.localPosition = Vector3.zero;
                // 离轴投影要求相机朝向屏幕法线、上方与屏幕竖边一致
                Vector3 up = (left.point1 - left.point2).normalized;
                // The bottom edge (left-bottom to right-bottom) crossed with up gives the forward
                // direction, so whether the camera faces into or away from the screen depends on
                // the edges running left to right.
                camGO.transform.rotation = Quaternion.LookRotation(Vector3.Cross(right.point2 - left.point2, up), up);
                Camera cam = camGO.AddComponent<Camera>();
                // Layers 6 and 7 are left out of every screen camera.
                cam.cullingMask = ~((1 << 6) | (1 << 7));
                // All screen cameras draw to the same display, and each one's rect picks its own
                // region of it.
                cam.targetDisplay = SpacePlayerManager.Instance.renderingDisplayLeft;
                cam.rect = _space.camRects[i];

                MatrixEyes eyes = camGO.AddComponent<MatrixEyes>();
                // 屏幕四角固定在空间参考系中
                Transform pivot = SpacePlayerManager.Instance.spacePivotTran;
                eyes.corner_TL = CreateCorner(pivot, "ScreenCorner" + i + "TL", left.point1);
                eyes.corner_BL = CreateCorner(pivot, "ScreenCorner" + i + "BL", left.point2);
                eyes.corner_TR = CreateCorner(pivot, "ScreenCorner" + i + "TR", right.point1);
                eyes.corner_BR = CreateCorner(pivot, "ScreenCorner" + i + "BR", right.point2);

                splitJointScreenUnits[i] = new SplitJointScreenUnit() { screenCam = cam };
            }
        }

        Transform CreateCorner(Transform parent, string cornerName, Vector3 worldPos)
        {
            Transform corner = new GameObject(cornerName).transform;
            corner.SetParent(parent);
            // The world position is assigned after parenting, so the corner lands exactly on the
            // given world point whatever the pivot's transform is.
            corner.position = worldPos;
            return corner;
        }

        internal override void SetRendererCameraParam(Camera refCamera)
        {
            // A null reference camera leaves every screen camera unchanged.
            if (refCamera == null)
            {
                return;
            }
            // Assumes InitializeViewerBody has already filled splitJointScreenUnits.
            for (int i = 0; i < splitJointScreenUnits.Length; i++)
            {
                splitJointScreenUnits[i].screenCam.useOcclusionCulling = refCamera.useOcclusionCulling;
            }
        }
    }
}

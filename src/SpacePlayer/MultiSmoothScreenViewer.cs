/*
 * Renders the scene from the viewing point into a render texture, using an off-axis projection
 * through the four outer screen corners, then shows that texture on a grid mesh seen by an output
 * camera on renderingDisplayLeft. Layer 6 holds the grid and layer 7 the virtual screen; the
 * render camera culls both, and each other camera sees only its own layer. UpdateLatestImage
 * builds the virtual screen and effect camera on first use, shows them for one frame and can save
 * that frame as a PNG.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;

namespace SpacePlayer
{
    /// <summary>
    /// 多块屏平滑拼接成的弯屏的渲染输出：
    /// 本物体即视点上的渲染相机，按整块屏的四角做离轴投影(MatrixEyes)画到渲染纹理，
    /// 输出相机看着平铺的屏幕网格(OutputScreenGrid)，网格的UV是各屏幕竖边在渲染相机中的位置
    /// </summary>
    public class MultiSmoothScreenViewer : SpacePlayerViewer
    {
        Camera renderCam;
        RenderTexture renderTexture;
        Camera effectCam;
        VirtualScreen virtualScreen;
        Coroutine snapshotCoroutine;

        protected override void InitializeViewerBody(BaseSpace _space)
        {
            // 视点（渲染相机）放在观看位置，朝向两端竖边围成的平面，离轴投影
            EdgeVector3 first = _space.screenEdgesInWorld[0];
            EdgeVector3 last = _space.screenEdgesInWorld[_space.screenEdgesInWorld.Count - 1];
            transform.localPosition = _space.cameraPosition;
            Vector3 up = (first.point1 - first.point2).normalized;
            // Forward is the cross product of the bottom edge and up: for a screen running along
            // +X with up along +Y, Cross(X, Y) is +Z, so the camera faces along the screen's
            // normal.
            transform.rotation = Quaternion.LookRotation(Vector3.Cross(last.point2 - first.point2, up), up);
            renderCam = gameObject.AddComponent<Camera>();
            renderCam.cullingMask = ~((1 << 6) | (1 << 7));
            // Sized by the output pixels of the space, 1920×1080 by default, with 4x MSAA and a
            // 24-bit depth buffer.
            renderTexture = new RenderTexture(new RenderTextureDescriptor
            {
                autoGenerateMips = true,
                colorFormat = RenderTextureFormat.ARGB32,
                width = _space.pixelWidth,
                height = _space.pixelsHeight,
                depthBufferBits = 24,
                volumeDepth = 1,
                msaaSamples = 4,
                dimension = UnityEngine.Rendering.TextureDimension.Tex2D
            });
            renderCam.targetTexture = renderTexture;
            MatrixEyes eyes = gameObject.AddComponent<MatrixEyes>();
            // The corners are world points parented under the space pivot, so they follow the
            // pivot if it moves later.
            eyes.corner_TL = CreateCorner("ScreenCornerTL", first.point1);
            eyes.corner_BL = CreateCorner("ScreenCornerBL", first.point2);
            eyes.corner_TR = CreateCorner("ScreenCornerTR", last.point1);
            eyes.corner_BR = CreateCorner("ScreenCornerBR", last.point2);

            // 输出相机：只看第6层的屏幕网格，输出到渲染屏
            GameObject outputCamGO = new GameObject("OutputCam");
            outputCamGO.transform.SetParent(transform);
            outputCamGO.transform.localPosition = Vector3.zero;
            outputCamGO.transform.localEulerAngles = Vector3.zero;
            Camera outputCam = outputCamGO.AddComponent<Camera>();
            outputCam.cullingMask = 1 << 6;
            outputCam.targetDisplay = SpacePlayerManager.Instance.renderingDisplayLeft;

            GameObject gridGO = new GameObject("OutputScreenGrid");
            gridGO.layer = 6;
            gridGO.transform.SetParent(outputCamGO.transform);
            gridGO.transform.localPosition = new Vector3(0, 0, 1);
            gridGO.transform.localEulerAngles = Vector3.zero;
            gridGO.AddComponent<MeshFilter>();
            Material material = new Material(Shader.Find("Universal Render Pipeline/2D/Sprite-Unlit-Default"));
            material.mainTexture = renderTexture;
            gridGO.AddComponent<MeshRenderer>().material = material;
            OutputScreenGrid grid = gridGO.AddComponent<OutputScreenGrid>();
            padScreenGO = gridGO;

            // 离轴投影在MatrixEyes的Start中才算出，等一帧再按渲染相机计算网格UV
            StartCoroutine(InitializeGridAfterProjection(grid, _space.screenEdgesInWorld.ToArray()));
        }

        IEnumerator InitializeGridAfterProjection(OutputScreenGrid grid, EdgeVector3[] edges)
        {
            yield return null;
            grid.InitializeScreenGrid(edges, renderCam);
        }

        Transform CreateCorner(string cornerName, Vector3 worldPos)
        {
            Transform corner = new GameObject(cornerName).transform;
            corner.SetParent(SpacePlayerManager.Instance.spacePivotTran);
            corner.position = worldPos;
            return corner;
        }

        internal override void SetRendererCameraParam(Camera refCamera)
        {
            // Only occlusion culling is copied; a null reference camera leaves the render camera
            // as it is.
            if (refCamera == null)
            {
                return;
            }
            renderCam.useOcclusionCulling = refCamera.useOcclusionCulling;
        }

        /// <summary>
        /// 把当前渲染画面贴到按真实形状摆放的虚拟屏幕上，用效果相机在副屏显示，save为真时截图存到桌面
        /// </summary>
        internal void UpdateLatestImage(bool save = false, Action doneAction = null)
        {
            // A new call cancels a pending snapshot, so the earlier call's doneAction is not
            // invoked.
            if (snapshotCoroutine != null)
            {
                StopCoroutine(snapshotCoroutine);
            }
            snapshotCoroutine = StartCoroutine(TakeSnapshot(save, doneAction));
        }

        IEnumerator TakeSnapshot(bool save, Action doneAction)
        {
            // Built on the first call and reused after that; it sits under the space pivot and
            // uses the same render texture as the output grid.
            if (virtualScreen == null)
            {
                GameObject screenGO = new GameObject("VirtualScreen");
                screenGO.layer = 7;
                screenGO.transform.SetParent(SpacePlayerManager.Instance.spacePivotTran);
                screenGO.transform.localPosition = Vector3.zero;
                screenGO.transform.localEulerAngles = Vector3.zero;
                screenGO.AddComponent<MeshFilter>();
                Material material = new Material(Shader.Find("Universal Render Pipeline/2D/Sprite-Unlit-Default"));
                material.mainTexture = renderTexture;
                screenGO.AddComponent<MeshRenderer>().material = material;
                virtualScreen = screenGO.AddComponent<VirtualScreen>();
                virtualScreen.InitializeScreenGrid(SpacePlayerManager.Instance.space.screenEdgesInWorld.ToArray(), renderCam);

                effectCam = new GameObject("EffectCam").AddComponent<Camera>();
                effectCam.transform.SetParent(transform);
                effectCam.transform.localPosition = Vector3.zero;
                effectCam.transform.localEulerAngles = Vector3.zero;
                effectCam.fieldOfView = SpacePlayerManager.Instance.space.camFOV;
                effectCam.cullingMask = 1 << 7;
                effectCam.targetDisplay = SpacePlayerManager.Instance.assistantDisplay;
            }
            // Enabled with depth 2 so it draws after lower-depth cameras in this frame; waiting
            // for the end of the frame lets rendering finish before ReadPixels.
            effectCam.depth = 2;
            effectCam.enabled = true;
            yield return new WaitForEndOfFrame();

            if (save)
            {
                // Reads a screen-sized area from the current render target into an RGB texture
                // without mipmaps.
                Texture2D texture = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
                texture.ReadPixels(new Rect(0, 0, Screen.width, Screen.height), 0, 0);
                texture.Apply();
                string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                // With no desktop folder the path is empty, and Path.Combine yields a bare file
                // name, so the file lands in the working directory.
                if (desktopPath != "")
                {
                    Directory.CreateDirectory(desktopPath);
                }
                // The timestamp has 12 digits, year first, down to the second.
                string filePath = Path.Combine(desktopPath, "SpacePlayerScreenShot_" + DateTime.Now.ToString("yyMMddHHmmss") + ".png");
                File.WriteAllBytes(filePath, texture.EncodeToPNG());
                Destroy(texture);
                Debug.Log("Screenshot saved to: " + filePath);
            }

            // The effect camera is switched off again, so it shows only during the snapshot frame,
            // and the done callback runs last.
            effectCam.depth = -1;
            effectCam.enabled = false;
            snapshotCoroutine = null;
            doneAction?.Invoke();
        }
    }
}

/*
 * Splits the view into several sub-cameras whose images are laid out as flat patches on one output
 * display. Each pair of screen-edge entries yields a sub-camera that renders into its own texture,
 * plus a layer-6 quad that shows that texture. An orthographic output camera that sees only layer
 * 6 composites the quads onto a display. SetRendererCameraParam copies settings from a reference
 * camera to every sub-camera and reads subScreenUnits, so it must follow InitializeViewerBody.
 */
using UnityEngine;
using Wormhole;
using UnityEngine.Rendering.Universal;
using UnityEngine.Rendering.PostProcessing;

namespace SpacePlayer
{
    /// <summary>
    /// 将多个分视区域拆分为多个物理界面，总的屏幕面积不变
    /// </summary>
    public class NonRectPartsInOneScreenViewer : SpacePlayerViewer
    {
        public float width = 1;
        public float height = 1;
        /// <summary>
        /// Holds one unit per sub-view: its camera, render texture and quad transform. It stays
        /// null until InitializeViewerBody runs.
        /// </summary>
        internal SubScreenUnit[] subScreenUnits;

        private void Awake()
        {
        }

        protected override void InitializeViewerBody(BaseSpace _space)
        {
            GameObject camsRoot = new GameObject("CamsRoot");
            camsRoot.transform.SetParent(this.transform);
            // Sub-cameras are placed relative to this root, so the space's position and rotation
            // carry over to all of them.
            camsRoot.transform.position = _space.position;
            camsRoot.transform.localEulerAngles = _space.localEulur;

            GameObject outScreenRoot = new GameObject("OutScreenRoot");
            outScreenRoot.transform.SetParent(this.transform);
            // The quads sit at this root's origin, and the output camera sits one unit behind it
            // at local z = -1.
            outScreenRoot.transform.position = new Vector3(0, _space.position.y, -1);

            // Edges come in pairs, one pair per sub-view. An odd count drops the last entry, e.g.
            // 5 edges give 2 units.
            subScreenUnits = new SubScreenUnit[_space.screenlocalEdgesList.Length / 2];

            for (int i = 0, j = subScreenUnits.Length; i < j; i++)
            {
                SubScreenUnit subScreenUnit = new SubScreenUnit();

                GameObject subRenderingCam = new GameObject("SubRenderingCam" + i.ToString());
                subRenderingCam.transform.SetParent(camsRoot.transform);
                // Camera height is given relative to camsRoot. For example, cameraPosition.y 1.7
                // with position.y 0.2 gives local y 1.5.
                float localPositionY = _space.cameraPosition.y-_space.position.y;
                // camRects is read field by field: x and y become local X and Z, while width and
                // height become the X and Y Euler angles. It needs at least as many entries as
                // there are units.
                subRenderingCam.transform.localPosition = new Vector3(_space.camRects[i].x, localPositionY, _space.camRects[i].y);
                subRenderingCam.transform.localEulerAngles = new Vector3(_space.camRects[i].width, _space.camRects[i].height, 0);
                subRenderingCam.transform.localScale = Vector3.one;
                Camera cam = subRenderingCam.AddComponent<Camera>();
                cam.fieldOfView = _space.camFOV;
                // Excluding layer 6 keeps each sub-camera from seeing the output quads, which live
                // on that layer.
                cam.cullingMask = ~(1 << 6);
                subRenderingCam.AddComponent<EPOOutline.Outliner>();

                subScreenUnit.subScreenCam = cam;


                GameObject quad = new GameObject(i.ToString());
                quad.transform.SetParent(outScreenRoot.transform);
                quad.layer = 6;
                quad.transform.localPosition = Vector3.zero;
                // The first edge's point1.z sets the quad's roll here, while GenerateMesh uses
                // only the x and y of the points.
                quad.transform.localEulerAngles = new Vector3(0, 0, _space.screenlocalEdgesList[i*2].point1.z);
                quad.transform.localScale = Vector3.one;
                Mesh mesh = GenerateMesh(_space.screenlocalEdgesList[i * 2], _space.screenMeshEdgeUV[i * 2], _space.screenlocalEdgesList[i * 2 + 1], _space.screenMeshEdgeUV[i * 2 + 1]);
                quad.AddComponent<MeshFilter>().mesh = mesh;

                // Each unit gets its own texture at the space's pixel size, with 24-bit depth and
                // 4x MSAA. The sub-camera renders into it and the quad's material displays it.
                RenderTextureDescriptor renderTextureDescriptor = new RenderTextureDescriptor();
                renderTextureDescriptor.autoGenerateMips = true;
                renderTextureDescriptor.colorFormat = RenderTextureFormat.ARGB32;
                renderTextureDescriptor.width = _space.pixelWidth;
                renderTextureDescriptor.height = _space.pixelsHeight;
                renderTextureDescriptor.depthBufferBits = 24;
                renderTextureDescriptor.volumeDepth = 1;
                renderTextureDescriptor.msaaSamples = 4;
                renderTextureDescriptor.dimension = UnityEngine.Rendering.TextureDimension.Tex2D;
                subScreenUnit.subRenderTexture = new RenderTexture(renderTextureDescriptor);
                cam.targetTexture = subScreenUnit.subRenderTexture;

                Material material = new Material(Shader.Find("Universal Render Pipeline/2D/Sprite-Unlit-Default"));
                material.mainTexture = subScreenUnit.subRenderTexture;
                quad.AddComponent<MeshRenderer>().material = material;
                subScreenUnit.screenGridTran = quad.transform;


                subScreenUnits[i] = subScreenUnit;
            }


            GameObject outputCam = new GameObject("OutputCam");
            outputCam.transform.SetParent(outScreenRoot.transform);
            outputCam.transform.localPosition = new Vector3(0, 0, -1);
            Camera outputCamera = outputCam.AddComponent<Camera>();
            outputCamera.orthographic = true;
            // Orthographic size is half the visible height, so the view spans size.z world units
            // vertically. For example, size.z 4 gives a size of 2.
            outputCamera.orthographicSize = _space.size.z / 2;
            outputCamera.cullingMask = 1 << 6;
            outputCamera.targetDisplay = SpacePlayerManager.Instance.renderingDisplayLeft;

        }

        /// <summary>
        /// Builds one quad from two edges. The vertex order edge1.point1, edge1.point2,
        /// edge2.point2, edge2.point1 walks the outline. Each Vector4 UV packs point1's UV in x,y
        /// and point2's UV in z,w.
        /// </summary>
        Mesh GenerateMesh(EdgeVector3 edge1Vector3s, Vector4 edge1UV, EdgeVector3 edge2Vector3s, Vector4 edge2UV)
        {
            Mesh mesh = new Mesh();

            Vector3[] vertices = new Vector3[] {
                new Vector3(edge1Vector3s.point1.x, edge1Vector3s.point1.y ,0),
                new Vector3(edge1Vector3s.point2.x,edge1Vector3s.point2.y,0),
                new Vector3(edge2Vector3s.point2.x,edge2Vector3s.point2.y,0),
                new Vector3(edge2Vector3s.point1.x, edge2Vector3s.point1.y ,0)
            };

            Vector2[] uvs = new Vector2[] {
                new Vector2(edge1UV.x,edge1UV.y),
                new Vector2(edge1UV.z,edge1UV.w),
                new Vector2(edge2UV.z,edge2UV.w),
                new Vector2(edge2UV.x,edge2UV.y)
            };

            // The two triangles share the 0–2 diagonal, so the outline must be convex for them to
            // cover it without overlap.
            int[] triangles = new int[]
            {
                0,1,2,//tirangle1
                2,3,0,//triangle2
            };

            mesh.vertices = vertices;
            mesh.uv = uvs;
            mesh.triangles = triangles;


            return mesh;
        }


        /// <summary>
        /// Does nothing for a null reference. Otherwise each sub-camera receives the reference's
        /// URP camera data and PostProcessLayer settings, and those components are added where
        /// absent.
        /// </summary>
        internal override void SetRendererCameraParam(Camera refCamera)
        {
            if (refCamera == null)
            {
                return;
            }

            for (int i = 0, j = subScreenUnits.Length; i < j; i++)
            {
                UniversalAdditionalCameraData uacd = refCamera.GetComponent<UniversalAdditionalCameraData>();
                if (uacd != null)
                {
                    // Occlusion culling is copied only when the reference has URP camera data.
                    subScreenUnits[i].subScreenCam.useOcclusionCulling = refCamera.useOcclusionCulling;

                    UniversalAdditionalCameraData subUacd = subScreenUnits[i].subScreenCam.GetComponent<UniversalAdditionalCameraData>();
                    if (subUacd == null)
                    {
                        subUacd = subScreenUnits[i].subScreenCam.gameObject.AddComponent<UniversalAdditionalCameraData>();
                    }

                    if (subUacd != null)
                    {
                        subUacd.renderPostProcessing = uacd.renderPostProcessing;
                        subUacd.antialiasing = uacd.antialiasing;
                        subUacd.stopNaN = uacd.stopNaN;
                        subUacd.dithering = uacd.dithering;
                        subUacd.renderShadows = uacd.renderShadows;
                        subUacd.dithering = uacd.dithering;
                    }
                }

                PostProcessLayer ppl = refCamera.GetComponent<PostProcessLayer>();
                if (ppl != null)
                {
                    PostProcessLayer subPpl = subScreenUnits[i].subScreenCam.GetComponent<PostProcessLayer>();
                    if (subPpl == null)
                    {
                        subPpl = subScreenUnits[i].subScreenCam.gameObject.AddComponent<PostProcessLayer>();
                    }
                    subPpl.antialiasingMode = ppl.antialiasingMode;
                    subPpl.breakBeforeColorGrading = ppl.breakBeforeColorGrading;
                    subPpl.debugLayer = ppl.debugLayer;
                    subPpl.fastApproximateAntialiasing = ppl.fastApproximateAntialiasing;
                    subPpl.finalBlitToCameraTarget = ppl.finalBlitToCameraTarget;
                    subPpl.fog = ppl.fog;
                    subPpl.stopNaNPropagation = ppl.stopNaNPropagation;
                    subPpl.subpixelMorphologicalAntialiasing = ppl.subpixelMorphologicalAntialiasing;
                    subPpl.temporalAntialiasing = ppl.temporalAntialiasing;
                    subPpl.volumeLayer = ppl.volumeLayer;
                    // The trigger is each sub-camera's own transform, so volume blending is
                    // evaluated at that camera's position rather than the reference's.
                    subPpl.volumeTrigger = subScreenUnits[i].subScreenCam.transform;
                }
                else
                {
                    // Without a reference PostProcessLayer, this warning is logged once for every
                    // sub-camera.
                    Debug.LogWarning("SpaceSetting所设置的摄像机没有设置PostProcessLayer.");
                    continue;
                }
            }
        }
    }
}

// Stand-in for Unity's Camera (real projection and screen/world math), GeometryUtility, RenderTexture and the URP / PostProcessing camera settings.
using System;

namespace UnityEngine
{
    public enum RenderTextureFormat { ARGB32 = 0 }

    public struct RenderTextureDescriptor
    {
        public int width, height, depthBufferBits, volumeDepth, msaaSamples;
        public bool autoGenerateMips;
        public RenderTextureFormat colorFormat;
        public Rendering.TextureDimension dimension;
    }

    /// <summary>A render target: its size and format are kept; nothing is drawn into it.</summary>
    public class RenderTexture : Texture
    {
        public RenderTextureDescriptor descriptor { get; private set; }
        public RenderTexture(RenderTextureDescriptor desc) { descriptor = desc; width = desc.width; height = desc.height; }
    }

    /// <summary>
    /// Unity's conventions: camera space is right-handed with the camera looking along -z (world: along transform.forward),
    /// OpenGL-style projection (clip z in -1..1), viewport 0..1 and screen pixels from the bottom-left of pixelRect.
    /// </summary>
    public class Camera : Behaviour
    {
        public float fieldOfView = 60f, nearClipPlane = 0.3f, farClipPlane = 1000f, orthographicSize = 5f, depth;
        public bool orthographic, useOcclusionCulling = true;
        public int cullingMask = -1, targetDisplay;
        public Rect rect = new Rect(0f, 0f, 1f, 1f);
        public RenderTexture targetTexture;
        Matrix4x4? customProjection;

        /// <summary>The viewport rect in pixels of the target texture, or else of the screen.</summary>
        public Rect pixelRect
        {
            get
            {
                float w = targetTexture != null ? targetTexture.width : Screen.width, h = targetTexture != null ? targetTexture.height : Screen.height;
                float x0 = Mathf.Clamp01(rect.xMin), y0 = Mathf.Clamp01(rect.yMin), x1 = Mathf.Clamp01(rect.xMax), y1 = Mathf.Clamp01(rect.yMax);
                return new Rect(x0 * w, y0 * h, (x1 - x0) * w, (y1 - y0) * h);
            }
        }
        public int pixelWidth => (int)pixelRect.width;
        public int pixelHeight => (int)pixelRect.height;

        /// <summary>Perspective or orthographic from the camera's settings, unless a matrix was set.</summary>
        public Matrix4x4 projectionMatrix
        {
            get
            {
                if (customProjection.HasValue) return customProjection.Value;
                var pr = pixelRect;
                float aspect = pr.height > 0 ? pr.width / pr.height : 1f, n = nearClipPlane, f = farClipPlane;
                var m = new Matrix4x4();
                if (orthographic)
                {
                    m.m00 = 1f / (orthographicSize * aspect); m.m11 = 1f / orthographicSize;
                    m.m22 = -2f / (f - n); m.m23 = -(f + n) / (f - n); m.m33 = 1f;
                }
                else
                {
                    float cot = 1f / Mathf.Tan(fieldOfView * Mathf.Deg2Rad / 2f);
                    m.m00 = cot / aspect; m.m11 = cot;
                    m.m22 = -(f + n) / (f - n); m.m23 = -2f * f * n / (f - n); m.m32 = -1f;
                }
                return m;
            }
            set => customProjection = value;
        }
        Matrix4x4 cameraToWorld => Matrix4x4.TRS(transform.position, transform.rotation, new Vector3(1f, 1f, -1f));
        /// <summary>
        /// Internal and read-only in this stub; Unity's Camera.worldToCameraMatrix is public and
        /// can also be set.
        /// </summary>
        internal Matrix4x4 worldToCameraMatrix => cameraToWorld.inverse;

        /// <summary>Screen pixels (x, y) and, as z, the distance in front of the camera.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var v = WorldToViewportPoint(position);
            var pr = pixelRect;
            return new Vector3(pr.x + v.x * pr.width, pr.y + v.y * pr.height, v.z);
        }
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 c = worldToCameraMatrix.MultiplyPoint3x4(position);
            Vector4 clip = projectionMatrix * new Vector4(c.x, c.y, c.z, 1f);
            return new Vector3((clip.x / clip.w + 1f) / 2f, (clip.y / clip.w + 1f) / 2f, -c.z);
        }
        /// <summary>The world point at the screen pixel (x, y), position.z units in front of the camera.</summary>
        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            Vector3 a = Unproject(position, -1f), b = Unproject(position, 1f);
            float s = (-position.z - a.z) / (b.z - a.z);
            return cameraToWorld.MultiplyPoint3x4(a + (b - a) * s);
        }
        /// <summary>The ray from the near plane through the screen pixel (x, y).</summary>
        public Ray ScreenPointToRay(Vector3 pos)
        {
            var m = cameraToWorld;
            Vector3 a = m.MultiplyPoint3x4(Unproject(pos, -1f)), b = m.MultiplyPoint3x4(Unproject(pos, 1f));
            return new Ray(a, b - a);
        }
        // Camera-space point at the screen pixel and the clip-space depth ndcZ (-1 near plane, 1 far plane).
        Vector3 Unproject(Vector3 screen, float ndcZ)
        {
            var pr = pixelRect;
            var v = projectionMatrix.inverse * new Vector4((screen.x - pr.x) / pr.width * 2f - 1f, (screen.y - pr.y) / pr.height * 2f - 1f, ndcZ, 1f);
            return new Vector3(v.x / v.w, v.y / v.w, v.z / v.w);
        }
    }

    public static class GeometryUtility
    {
        /// <summary>The six frustum planes, normals pointing inwards, in Unity's order: left, right, bottom, top, near, far.</summary>
        public static Plane[] CalculateFrustumPlanes(Camera camera)
        {
            var m = camera.projectionMatrix * camera.worldToCameraMatrix;
            var planes = new Plane[6];
            for (int i = 0; i < 6; i++)
            {
                int row = i / 2; float s = i % 2 == 0 ? 1f : -1f;
                var n = new Vector3(m[3, 0] + s * m[row, 0], m[3, 1] + s * m[row, 1], m[3, 2] + s * m[row, 2]);
                float len = n.magnitude;
                planes[i] = new Plane { normal = n / len, distance = (m[3, 3] + s * m[row, 3]) / len };
            }
            return planes;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum TextureDimension { Unknown = -1, None = 0, Any = 1, Tex2D = 2, Tex3D = 3, Cube = 4, Tex2DArray = 5, CubeArray = 6 }
}

namespace UnityEngine.Rendering.Universal
{
    public enum AntialiasingMode { None, FastApproximateAntialiasing, SubpixelMorphologicalAntiAliasing, TemporalAntiAliasing }

    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool renderPostProcessing, stopNaN, dithering, renderShadows = true;
        public AntialiasingMode antialiasing;
    }
}

namespace UnityEngine.Rendering.PostProcessing
{
    [Serializable] public sealed class PostProcessDebugLayer { }
    [Serializable] public sealed class FastApproximateAntialiasing { }
    [Serializable] public sealed class SubpixelMorphologicalAntialiasing { }
    [Serializable] public sealed class TemporalAntialiasing { }
    [Serializable] public sealed class Fog { }

    public sealed class PostProcessLayer : MonoBehaviour
    {
        public enum Antialiasing { None, FastApproximateAntialiasing, SubpixelMorphologicalAntialiasing, TemporalAntialiasing }
        public Antialiasing antialiasingMode;
        public bool breakBeforeColorGrading, finalBlitToCameraTarget, stopNaNPropagation = true;
        public PostProcessDebugLayer debugLayer;
        public FastApproximateAntialiasing fastApproximateAntialiasing;
        public SubpixelMorphologicalAntialiasing subpixelMorphologicalAntialiasing;
        public TemporalAntialiasing temporalAntialiasing;
        public Fog fog;
        public LayerMask volumeLayer;
        public Transform volumeTrigger;
    }
}

/*
 * Each frame, this component recomputes its camera's projection matrix so the camera sees through
 * a rectangle given by four corner transforms as an off-axis perspective frustum from the camera's
 * position. Start caches the Camera on this GameObject. LateUpdate repeats the calculation after
 * other scripts have moved the corners or the camera. Optional debug drawing shows rays to the
 * corners, or the frustum edges rebuilt from its six planes.
 */
using UnityEngine;

namespace SpacePlayer
{
    public class MatrixEyes : MonoBehaviour
    {
        public Transform corner_TL;
        public Transform corner_TR;
        public Transform corner_BL;
        public Transform corner_BR;

        public bool drawNearCone = false;
        public bool drawFrustum = false;

        private Camera theCam;

        void Start()
        {
            theCam = GetComponent<Camera>();
            CalProjectionMatrix();
        }

        private void LateUpdate()
        {
            CalProjectionMatrix();
        }

        void CalProjectionMatrix()
        {
            Vector3 pa = corner_BL.position;
            Vector3 pb = corner_BR.position;
            Vector3 pc = corner_TL.position;
            Vector3 pd = corner_TR.position;
            Vector3 pe = theCam.transform.position;

            Vector3 vr = (pb - pa).normalized;
            Vector3 vu = (pc - pa).normalized;
            // vr and vu span the screen plane and vn is its normal. Unity's cross of right and up
            // points forward, so d below is positive when the eye sees vr as right and vu as up.
            Vector3 vn = Vector3.Cross(vr, vu).normalized;

            Vector3 va = pa - pe;
            Vector3 vb = pb - pe;
            Vector3 vc = pc - pe;
            Vector3 vd = pd - pe;

            float n = theCam.nearClipPlane;
            float f = theCam.farClipPlane;

            // d is the eye's perpendicular distance to the screen plane. An eye lying in the plane
            // gives d = 0 and infinite extents.
            float d = Vector3.Dot(va, vn);

            // Each corner offset along a screen axis is scaled by n/d onto the near plane.
            // Example: eye 1 unit in front of a centred 2x2 screen, n = 0.3: va = (-1,-1,1), d =
            // 1, so l = b = -0.3 and r = t = 0.3. These extents are measured along the screen's
            // axes but the matrix is applied in camera space, so they match only when the camera
            // is rotated to line up with the screen.
            float l = Vector3.Dot(vr, va) * n / d;
            float r = Vector3.Dot(vr, vb) * n / d;
            float b = Vector3.Dot(vu, va) * n / d;
            float t = Vector3.Dot(vu, vc) * n / d;

            Matrix4x4 projectionMat = Matrix4x4.zero;
            // This is an OpenGL-style frustum layout. With the example above, [0,0] = 0.6/0.6 = 1
            // and [0,2] = 0 for a centred screen.
            projectionMat[0, 0] = (2.0f * n) / (r - l);
            projectionMat[0, 2] = (r + l) / (r - l);

            projectionMat[1, 1] = (2.0f * n) / (t - b);
            projectionMat[1, 2] = (t + b) / (t - b);

            projectionMat[2, 2] = (f + n) / (n - f);
            projectionMat[2, 3] = (2.0f * f * n) / (n - f);

            projectionMat[3, 2] = -1f;

            theCam.projectionMatrix = projectionMat;

            if (drawNearCone)
            {
                Debug.DrawRay(theCam.transform.position, va, Color.blue);
                Debug.DrawRay(theCam.transform.position, vb, Color.blue);
                Debug.DrawRay(theCam.transform.position, vc, Color.blue);
                Debug.DrawRay(theCam.transform.position, vd, Color.blue);
            }
            if (drawFrustum)
            {
                DrawFrustum(theCam);
            }
        }

        Vector3 ThreePlaneIntersection(Plane p1, Plane p2, Plane p3)
        {
            // Unity planes satisfy dot(normal, x) + distance = 0, and this solves all three at
            // once. The divisor is zero when the three normals are coplanar.
            Vector3 p = (-p1.distance * Vector3.Cross(p2.normal, p3.normal) +
                         -p2.distance * Vector3.Cross(p3.normal, p1.normal) +
                         -p3.distance * Vector3.Cross(p1.normal, p2.normal)) /
                        (Vector3.Dot(p1.normal, Vector3.Cross(p2.normal, p3.normal)));
            return p;
        }

        void DrawFrustum(Camera cam)
        {
            Vector3[] nearCorners = new Vector3[4];
            Vector3[] farCorners = new Vector3[4];
            Plane[] camPlanes = GeometryUtility.CalculateFrustumPlanes(cam);
            // Unity returns the planes as left, right, bottom, top, near, far. Swapping 1 and 2
            // orders the sides left, bottom, right, top, so each pair (i, i+1 mod 4) meets along a
            // side edge.
            Plane temp = camPlanes[1];
            camPlanes[1] = camPlanes[2];
            camPlanes[2] = temp;

            for (int i = 0; i < 4; i++)
            {
                nearCorners[i] = ThreePlaneIntersection(camPlanes[4], camPlanes[i], camPlanes[(i + 1) % 4]);
                farCorners[i] = ThreePlaneIntersection(camPlanes[5], camPlanes[i], camPlanes[(i + 1) % 4]);
            }

            for (int i = 0; i < 4; i++)
            {
                // Lines last one frame and ignore depth, so redrawing them every LateUpdate keeps
                // them visible through geometry.
                Debug.DrawLine(nearCorners[i], nearCorners[(i + 1) % 4], Color.red, Time.deltaTime, false);
                Debug.DrawLine(farCorners[i], farCorners[(i + 1) % 4], Color.red, Time.deltaTime, false);
                Debug.DrawLine(nearCorners[i], farCorners[i], Color.red, Time.deltaTime, false);
            }
        }
    }
}

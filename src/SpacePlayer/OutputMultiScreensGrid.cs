/*
 * Unrolls a curved screen, given as a row of edges, into a flat strip mesh that fills the parent
 * camera's view at this object's depth. The strip is textured with what uvCam sees at each edge.
 * InitializeScreenGrid first densifies the edges. It then spaces the strip's columns in proportion
 * to the physical distance between edges and takes each column's UVs from the edge ends' viewport
 * positions in uvCam.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace SpacePlayer
{
    public class OutputMultiScreensGrid : MonoBehaviour
    {
        List<EdgeVector3> subScreenEdgesList = new List<EdgeVector3>();

        /// <summary>
        /// 每段的宽度
        /// </summary>
        float[] edgesGaps;
        /// <summary>
        /// 总宽度
        /// </summary>
        float totalPhysicWidth;

        float xminAtCamPlane;
        float yminAtCamPlane;

        void Start()
        {

        }

        /// <param name="edges">物理屏幕的边框坐标</param>
        /// <param name="uvCam">摄像机实际成像坐标</param>
        /// <param name="smoothSegWidth">平滑分段的宽度</param>
        internal void InitializeScreenGrid(EdgeVector3[] edges, Camera uvCam, float smoothSegWidth = 0.02f)
        {
            // Fewer than two edges leave the MeshFilter untouched.
            if (edges.Length < 2)
            {
                return;
            }

            subScreenEdgesList.Add(new EdgeVector3() { point1 = edges[0].point1, point2 = edges[0].point2 });

            for (int i = 1, j = edges.Length; i < j; i++)
            {
                // Inserted edges are copies of the previous edge shifted along point1's path.
                // Example: point1s 0.05 apart with smoothSegWidth 0.02 give floor(2.5) = 2
                // inserts, at steps of 0.05/3.
                int pointCount = Mathf.FloorToInt(Vector3.Distance(edges[i].point1, edges[i - 1].point1) / smoothSegWidth);
                Vector3 tv3 = (edges[i].point1 - edges[i - 1].point1) / (pointCount + 1);
                for (int k = 0; k < pointCount; k++)
                {
                    subScreenEdgesList.Add(new EdgeVector3(){
                        point1 = edges[i - 1].point1 + (k + 1) * tv3,
                        point2 = edges[i - 1].point2 + (k + 1) * tv3,
                    });
                }
                subScreenEdgesList.Add(new EdgeVector3() { point1 = edges[i].point1, point2 = edges[i].point2 });
            }

            // This is the half-height of the parent camera's frustum at this object's local z. For
            // example, z = 1 and a 60° FOV give tan 30° ≈ 0.577. The half-width follows from the
            // space's pixel aspect.
            yminAtCamPlane = transform.localPosition.z * Mathf.Tan(GetComponentInParent<Camera>().fieldOfView * Mathf.Deg2Rad / 2);
            xminAtCamPlane = yminAtCamPlane * SpacePlayerManager.Instance.space.pixelWidth / SpacePlayerManager.Instance.space.pixelsHeight;

            Mesh mesh = new Mesh();
            GetComponent<MeshFilter>().mesh = mesh;

            Vector3[] vertices = new Vector3[subScreenEdgesList.Count * 2];
            int[] triangles = new int[(subScreenEdgesList.Count - 1) * 6];
            Vector2[] uvs = new Vector2[subScreenEdgesList.Count * 2];
            edgesGaps = new float[subScreenEdgesList.Count - 1];
            for (int i = 1, j = subScreenEdgesList.Count; i < j; i++)
            {
                edgesGaps[i - 1] = Vector3.Distance(subScreenEdgesList[i - 1].point1, subScreenEdgesList[i].point1);
                totalPhysicWidth += edgesGaps[i - 1];
            }

            vertices[0] = new Vector3(-xminAtCamPlane, yminAtCamPlane, 0);
            vertices[1] = new Vector3(-xminAtCamPlane, -yminAtCamPlane, 0);

            Vector2 uv = uvCam.WorldToViewportPoint(subScreenEdgesList[0].point1);
            Debug.Log("v2:" + uv);
            uvs[0] = uv;

            uv = uvCam.WorldToViewportPoint(subScreenEdgesList[0].point2);
            uvs[1] = uv;
            Debug.Log("v2:" + uv);

            for (int i = 1, j = subScreenEdgesList.Count; i < j; i++)
            {
                // Each column moves right by its share of the total physical width, so the strip
                // spans exactly -xmin to +xmin. Example: gaps 0.1 and 0.3 with xmin 1 give x = -1,
                // -0.5, 1.
                vertices[i * 2] = new Vector3(vertices[i * 2 - 2].x + edgesGaps[i - 1] / totalPhysicWidth * xminAtCamPlane * 2, yminAtCamPlane, 0);
                vertices[i * 2 + 1] = new Vector3(vertices[i * 2 - 1].x + edgesGaps[i - 1] / totalPhysicWidth * xminAtCamPlane * 2, -yminAtCamPlane, 0);

                int index = (i - 1);
                // Even vertices form the top row (point1) and odd vertices the bottom row
                // (point2). The quad between columns k and k+1 uses triangles 2k+1, 2k, 2k+3 and
                // 2k, 2k+2, 2k+3.
                triangles[index * 6] = index * 2 + 1;
                triangles[index * 6 + 1] = index * 2 + 0;
                triangles[index * 6 + 2] = index * 2 + 3;
                triangles[index * 6 + 3] = index * 2 + 0;
                triangles[index * 6 + 4] = index * 2 + 2;
                triangles[index * 6 + 5] = index * 2 + 3;

                // WorldToViewportPoint gives 0–1 coordinates inside uvCam's view, and assigning to
                // a Vector2 drops the depth.
                uv = uvCam.WorldToViewportPoint(subScreenEdgesList[i].point1);
                uvs[index * 2+2] = uv;

                uv = uvCam.WorldToViewportPoint(subScreenEdgesList[i].point2);
                uvs[index * 2 + 3] = uv;
            }

            mesh.vertices = vertices;
            mesh.triangles = triangles;
            mesh.uv = uvs;
        }
    }
}

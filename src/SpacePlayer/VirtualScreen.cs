/*
 * Builds a strip mesh that keeps the curved screen's real shape. Edges are densified, placed at
 * their world positions in this object's local space, and textured with where each edge end falls
 * in uvCam's viewport. The result reproduces the physical surface with uvCam's image mapped onto
 * it.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace SpacePlayer
{
    public class VirtualScreen : MonoBehaviour
    {
        List<EdgeVector3> smoothEdgesList = new List<EdgeVector3>();

        void Start()
        {

        }

        internal void InitializeScreenGrid(EdgeVector3[] edges, Camera uvCam, float smoothSegWidth = 0.02f)
        {
            // Fewer than two edges leave the mesh unbuilt.
            if (edges.Length < 2)
            {
                return;
            }

            smoothEdgesList.Add(new EdgeVector3() { point1 = edges[0].point1, point2 = edges[0].point2 });

            for (int i = 1, j = edges.Length; i < j; i++)
            {
                // Inserts floor(distance / smoothSegWidth) evenly spaced edges between neighbours,
                // each a shifted copy of the previous edge. Points 0.05 apart at 0.02 give 2
                // inserts.
                int pointCount = Mathf.FloorToInt(Vector3.Distance(edges[i].point1, edges[i - 1].point1) / smoothSegWidth);
                Vector3 tv3 = (edges[i].point1 - edges[i - 1].point1) / (pointCount + 1);
                for (int k = 0; k < pointCount; k++)
                {
                    smoothEdgesList.Add(new EdgeVector3(){
                        point1 = edges[i - 1].point1 + (k + 1) * tv3,
                        point2 = edges[i - 1].point2 + (k + 1) * tv3,
                    });
                }
                smoothEdgesList.Add(new EdgeVector3() { point1 = edges[i].point1, point2 = edges[i].point2 });
            }

            Mesh mesh = new Mesh();
            GetComponent<MeshFilter>().mesh = mesh;

            Vector3[] vertices = new Vector3[smoothEdgesList.Count * 2];
            int[] triangles = new int[(smoothEdgesList.Count - 1) * 6];
            Vector2[] uvs = new Vector2[smoothEdgesList.Count * 2];


            // InverseTransformPoint puts the vertices where the edges lie in the world at build
            // time. Moving this object afterwards moves the mesh with it.
            vertices[0] = transform.InverseTransformPoint(smoothEdgesList[0].point1);
            vertices[1] = transform.InverseTransformPoint(smoothEdgesList[0].point2);

            Vector2 uv = uvCam.WorldToViewportPoint(smoothEdgesList[0].point1);
            uvs[0] = uv;

            uv = uvCam.WorldToViewportPoint(smoothEdgesList[0].point2);
            uvs[1] = uv;

            for (int i = 1, j = smoothEdgesList.Count; i < j; i++)
            {

                vertices[i * 2] = transform.InverseTransformPoint(smoothEdgesList[i].point1);
                vertices[i * 2 + 1] = transform.InverseTransformPoint(smoothEdgesList[i].point2);

                int index = (i - 1);
                // Vertex 2k is point1 and vertex 2k+1 is point2 of edge k. Each gap between edges
                // becomes two triangles over those four vertices.
                triangles[index * 6+0] = index * 2 + 1;
                triangles[index * 6 + 1] = index * 2 + 0;
                triangles[index * 6 + 2] = index * 2 + 3;
                triangles[index * 6 + 3] = index * 2 + 0;
                triangles[index * 6 + 4] = index * 2 + 2;
                triangles[index * 6 + 5] = index * 2 + 3;

                // UVs are the ends' viewport coordinates in uvCam, with depth dropped by the
                // Vector2 conversion.
                uv = uvCam.WorldToViewportPoint(smoothEdgesList[i].point1);
                uvs[index * 2 + 2] = uv;

                uv = uvCam.WorldToViewportPoint(smoothEdgesList[i].point2);
                uvs[index * 2 + 3] = uv;

            }

            mesh.vertices = vertices;
            mesh.triangles = triangles;
            mesh.uv = uvs;
        }
    }
}

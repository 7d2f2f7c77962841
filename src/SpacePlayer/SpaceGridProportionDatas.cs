/*
 * Serializable boundary data: a two-point edge that the mesh builders read in sequence, an
 * eight-point variant with handles, and a wrapper around an array of edges.
 */
using UnityEngine;

namespace SpacePlayer
{
    /// <summary>
    /// 弯屏的边界
    /// </summary>
    [System.Serializable]
    public class EdgeVector3
    {
        /// <summary>
        /// In the flat grid builders, point1 becomes the top row and point2 the bottom row.
        /// </summary>
        public Vector3 point1;
        public Vector3 point2;
    }

    /// <summary>
    /// 贝塞尔边界
    /// </summary>
    [System.Serializable]
    public class BezierEdgeVector3
    {
        public Vector3 point1;
        public Vector3 point1Handle;
        public Vector3 point2;
        public Vector3 point2Handle;
        public Vector3 point3;
        public Vector3 point3Handle;
        public Vector3 point4;
        public Vector3 point4Handle;
    }


    /// <summary>
    /// 空间中的物体的边界
    /// </summary>
    [System.Serializable]
    public class SpaceObjsEdges
    {
        public EdgeVector3[] edges;
    }




}

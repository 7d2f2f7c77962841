/*
 * Holds a space layout as serializable data, plus the enum of screen kinds.
 * MultiSmoothScreenViewer reads from it the world screen edges, the camera position, the output
 * pixel size and the field of view; screenEdgesInWorld is left out of serialization and filled at
 * run time.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SpacePlayer
{
    /// <summary>
    /// 屏幕的类型
    /// </summary>
    public enum SPScreenType
    {
        /// <summary>
        /// 多块屏平滑拼接成的弯屏
        /// </summary>
        MultiSmoothScreen,
        /// <summary>
        /// 多块平面屏拼接，每块屏一个相机
        /// </summary>
        MultiSplitScreen,
        /// <summary>
        /// 多个非矩形分区合在一个输出屏中
        /// </summary>
        MultiNonRectPartsScreen,
    }

    /// <summary>
    /// 许可证中携带的空间布局：机构和播放器名称、绑定的机器码、空间与屏幕的几何参数、预置的背景空间
    /// </summary>
    [Serializable]
    public class BaseSpace
    {
        [Header("绑定的机器码")]
        public string machineCode;
        [Header("机构名称和播放器名称")]
        public string orgName;
        public string playerName;
        [Header("空间参考点的位置、角度和大小")]
        public Vector3 position;
        public Vector3 localEulur;
        public Vector3 size;
        [Header("观看视点（交互相机）的位置、角度和视角")]
        public Vector3 cameraPosition;
        public Vector3 cameraLocalEulur;
        public float camFOV = 60;
        public bool stereopic;
        [Header("屏幕类型和输出像素")]
        public SPScreenType screenType;
        public int pixelWidth = 1920;
        public int pixelsHeight = 1080;
        [Header("屏幕的竖边（point1为上端，point2为下端），相对空间参考点")]
        public EdgeVector3[] screenlocalEdgesList;
        [Header("每个分屏在输出画面中的区域")]
        public Rect[] camRects;
        [Header("每条屏幕边在输出网格上的UV")]
        public Vector4[] screenMeshEdgeUV;
        [Header("预置的背景空间")]
        public List<SpaceObj> spaceObjs;

        /// <summary>
        /// 屏幕边在世界坐标中的位置，由SpacePlayerManager初始化时计算
        /// </summary>
        [NonSerialized]
        public List<EdgeVector3> screenEdgesInWorld;
    }
}

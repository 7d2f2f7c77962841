/*
 * Plain data holder grouping one sub-screen's camera, render texture and output grid transform.
 */
using UnityEngine;

namespace SpacePlayer
{
    /// <summary>
    /// 非矩形分区的一个分屏单元：渲染相机、渲染纹理和输出网格
    /// </summary>
    public class SubScreenUnit
    {
        public Camera subScreenCam;
        public RenderTexture subRenderTexture;
        public Transform screenGridTran;
    }
}

/*
 * Computes one world-space box holding the bounds of every renderer on an object and its children.
 */
using UnityEngine;

namespace SpacePlayer
{
    /// <summary>
    /// 控制器（手）用到的工具方法
    /// </summary>
    public static class CtrllerUtility
    {
        /// <summary>
        /// 求物体及其子物体所有渲染部件的最大边界体积（世界坐标），没有渲染部件时为物体位置处的零体积
        /// </summary>
        public static Bounds GetBounds(GameObject gObj)
        {
            // GetComponentsInChildren without the inactive flag skips renderers on inactive
            // objects, so they add nothing to the box.
            Renderer[] renderers = gObj.GetComponentsInChildren<Renderer>();
            if (renderers.Length == 0)
            {
                return new Bounds(gObj.transform.position, Vector3.zero);
            }
            Bounds bounds = renderers[0].bounds;
            for (int i = 1; i < renderers.Length; i++)
            {
                bounds.Encapsulate(renderers[i].bounds);
            }
            return bounds;
        }
    }
}

namespace SpacePlayer
{
    /// <summary>
    /// 手的激光射线的显示方式
    /// </summary>
    public enum HandRayLaserType
    {
        /// <summary>LineRenderer画出的线段</summary>
        LineRender,
        /// <summary>按长度缩放的实体细棒</summary>
        Solid,
        /// <summary>只显示射线的碰撞点</summary>
        Part
    }
}

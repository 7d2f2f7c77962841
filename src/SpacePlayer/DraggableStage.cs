namespace SpacePlayer
{
    /// <summary>
    /// 可拖拽触发器的拖拽阶段
    /// </summary>
    public enum DraggableStage
    {
        /// <summary>未拖拽，可以拾取</summary>
        Initial,
        /// <summary>拖拽中</summary>
        IsDragging,
        /// <summary>拖拽结束</summary>
        Done
    }
}

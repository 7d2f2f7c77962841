namespace SpacePlayer
{
    /// <summary>
    /// 数据驱动的目标轴
    /// </summary>
    public enum AxisType
    {
        X, Y, Z
    }

    /// <summary>
    /// 数据到目标值的分布方式：线性、以10为底的指数、对数
    /// </summary>
    public enum DistributionType
    {
        /// <summary>
        /// Unity stores enum fields by their integer value, so inserting or reordering members
        /// changes saved settings.
        /// </summary>
        Linear, Exponential10, Logarrithmic
    }

    /// <summary>
    /// 一个组件解析整个数据结点并驱动多项物体的驱动器基类（未设置 dataNodeID 时收到整个结点）
    /// </summary>
    public abstract class CommonMultiDriveScriptBase : BaseDatumDriver
    {
    }
}

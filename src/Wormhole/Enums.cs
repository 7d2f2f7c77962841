/*
 * Holds the shared enums and two interfaces that the Wormhole components read from inspector
 * fields and method arguments. DirType picks the root folder that a relative path is resolved
 * against, and several of its names are aliases of one value. ISetAIAuth is the contract
 * WormholeSrc uses to hand API configuration to child components by a type string. Most enums rely
 * on implicit numbering, and Unity serializes enum fields as integers, so inserting or reordering
 * members changes what saved fields mean.
 */
using UnityEngine;

namespace Wormhole
{
    /// <summary>
    /// 阿里巴巴 CosyVoice 音频合成可用音色
    /// </summary>
    public enum AliCosyVoice
    {
        /// <summary>
        /// Members take the values 0 to 23 in declaration order; a serialized field keeps the
        /// number, so new voices belong at the end.
        /// </summary>
        longxiaochun,
        loongstella,
        longxiaocheng,
        longcheng,
        longshuo,
        longjielidou,
        longtong,
        longjielidou_v3,
        longshanshan_v3,
        longniuniu_v3,
        longhuhu_v3,
        longanyang,
        longanhuan,
        longfei_v3,
        longxiaochun_v3,
        longxiaoxia_v3,
        longyumi_v3,
        longanyun_v3,
        longanlang_v3,
        longanwen_v3,
        loongbella_v3,
        longtian_v3,
        longcheng_v3,
        longshuo_v3
    }

    public enum AlignType
    {
        TopLeft, TopCenter, TopRight, MiddleLeft, MiddleCenter, MiddleRight, BottomLeft, BottomCenter, BottomRight
    }

    public enum Axis
    {
        X, Y, Z, XZ, XY, YZ, All
    }

    public enum AxisXYZ
    {
        X, Y, Z
    }

    public enum BoolDrivingType
    {
        DrivingWhenToTrue, DrivingWhenToFalse, DrivingWhbenBeTrue, DrivingWhenBeFalse
    }

    /// <summary>
    /// 阀门的类型,适应于SimpleDataValve
    /// OnceAfterReset = 0,           // 仅在ResetData后驱动一次
    /// Binding = 1,                  // 每次驱动，输出与输入数据绑定
    /// Streaming = 2                 // 数据流驱动，每次驱动输出直接追加在上一次输出的后面
    /// </summary>
    public enum EDataValveType
    {
        /// <summary>
        /// Reset方法调用后只驱动一次dataOutput
        /// </summary>
        OnceAfterReset = 0,

        /// <summary>
        /// 一一绑定，输出dataOutput覆盖：dataOutput数据是dataInput数据加工后的结果（赋值/计算）
        /// </summary>
        Binding = 1,

        /// <summary>
        /// 数据流追加输出，之前丢弃的不会再现：输出dataOutput是在原基础上的追加，dataInput数据是无须加工的
        /// </summary>
        Streaming = 2
    }


    /// <summary>
    /// Explicit values 0 to 11 keep each show type's stored number fixed even if members are
    /// reordered.
    /// </summary>
    public enum ExtendSrcShowType
    {
        Renderer = 0,
        UIImage = 1,
        UIRawImage = 2,
        TextMesh = 3,
        TMPText = 4,
        UIText = 5,
        Video = 6,
        Audio = 7,
        AssetBundle = 8,
        TransformOrder = 9,
        WmhXMLNode = 10,
        DispXMLNode = 11
    }

    public enum FileFilterSortType
    {
        RandomAfterLatest1, RandomAfterLatest2, RandomAfterLatest3, RandomAfterEarliest1, RandomAfterEarliest2, RandomAfterEarliest3, Random, FromLatestToEarly, FromEarliestToLate
    }

    /// <summary>
    /// The numbers equal the Modbus read function codes (01 coils, 02 discrete inputs, 03 holding
    /// registers, 04 input registers), so declaration order does not decide them.
    /// </summary>
    public enum ModbusRegisterKind
    {
        HoldingRegisters = 3,
        InputRegisters = 4,
        Coils = 1,
        DiscreteInputs = 2
    }

    public enum ModbusTransportMode
    {
        Tcp,
        Rtu
    }

    public enum NumberCompareType
    {
        Equal, NotEqual, Greater, Lesser, GreaterEqual, LesserEqual
    }

    /// <summary>
    /// 输出目录类型
    /// </summary>
    public enum DirType
    {
        /// <summary>
        /// 源代码路径
        /// </summary>
        MainSourcePath,
        /// <summary>
        /// StreamingAssets路径
        /// </summary>
        StreamingAssets,
        /// <summary>
        /// 本App的Persistant数据路径
        /// </summary>
        AppPersistantPath,

        /// <summary>
        /// App的根路径，外围的目录
        /// </summary>
        AppRootPath,

        /// <summary>
        /// Desktop and Document carry the implicit values 4 and 5, following AppRootPath at 3;
        /// Absolute is 6.
        /// </summary>
        Desktop,
        Document,
        /// <summary>
        /// 绝对路径
        /// </summary>
        Absolute,
        /// <summary>
        /// Each of these names is another spelling of MainSourcePath with value 0, so a field set
        /// to any of them compares equal to DirType.MainSourcePath and takes the parent-WormholeSrc
        /// branch in the path code; ToString on value 0 may return any of the eight names, so code
        /// should compare values, not names.
        /// </summary>
        dataPath = MainSourcePath, Inner = MainSourcePath, Resources_Of_Streaming = MainSourcePath, MainDirPath = MainSourcePath, Same = MainSourcePath, WormholeOut = MainSourcePath, StreamingAssetsPath = MainSourcePath
    }

    /// <summary>
    /// 分布类型（很重要，请反复理解各分布类型的应用区别）
    /// 用于相同间隔跳跃过程的物理尺寸等比例伸缩分布
    /// 如：你需要一个50个模型，从2米高升逐渐高到100米，在Y轴方向延伸
    ///         分布方式为：线性（Linear），起始值2，结束值100，跳跃数量为50
    /// 如：你需要一个50个模型，从2米高升逐渐高到100米，并且远处的间隔比近处的间隔大 （模型的分布变稀了）
    ///         分布方式为：x*x（Power），a=2, 起始值sqrt(2)，结束值sqrt(100)，跳跃数量为50
    ///         分布方式为：x*x*x（Power），a=3, 起始值（2^(1/3)），结束值(100^(1/3))，跳跃数量为50
    /// 如：你需要一个50个模型，从2米高升逐渐高到100米，并且近处间隔比远处的间隔大 （模型的分布变密了）
    ///         分布方式为：2的10次方 （Power），a=2, 起始值（2^(1/10)），结束值(2^(100/10))，跳跃数量为50
    ///         分布方式为：x*x     （Power），a= -2, 起始值（2^(-1/2)），结束值(100^(-1/2))，跳跃数量为50
    ///         分布方式为：x*x*x    (Power), a= -3,  起始值（2^(-1/3)），结束值(100^(-1/3))，跳跃数量为50
    /// </summary>
    public enum DistributionType
    {
        /// <summary>
        /// 线性分布
        /// </summary>
        [Header("线性分布")]
        Linear,

        /// <summary>
        /// x为底，a为幂的分布
        /// </summary>
        [Header("x为底,a为幂的分布")]
        Power,

        /// <summary>
        /// 10为底的指数分布
        /// </summary>
        [Header("10为底的指数分布")]
        Exp10,

        /// <summary>
        /// 2为底的指数分布
        /// </summary>
        [Header("2为底的指数分布")]
        Exp2,

        /// <summary>
        /// e为底的指数分布
        /// </summary>
        [Header("e为底的指数分布")]
        ExpE,

        /// <summary>
        /// 10为底的对数分布
        /// </summary>
        [Header("10为底的对数分布")]
        Log10,

        /// <summary>
        /// 2为底的对数分布
        /// </summary>
        [Header("2为底的对数分布")]
        Log2,

        /// <summary>
        /// e为底的对数分布
        /// </summary>
        [Header("e为底的对数分布")]
        Ln
    }

    public enum DrivingType
    {
        Always, //驱动全程所有实物
        OnceAtStartTime,//仅在开始播放的时候驱动一次
        OnceAtEndTime//只在循环的末端驱动一次
    }

    public enum Plane
    {
        XZ, XY, YZ
    }

    public enum StringSplitType
    {
        /// <summary>
        /// ByEnter is 1 and ByVerticalLine is 2; None = 0 is also what an unset field of this type
        /// holds.
        /// </summary>
        None = 0, ByEnter = 1, ByVerticalLine = 2// 根据竖线|进行切割
    }

    /// <summary>
    /// None = 0 is the value an unassigned field starts with.
    /// </summary>
    public enum SuffixType { None = 0, Time = 1, Number = 2 }

    /// <summary>
    /// 阶段命令信息类型
    /// </summary>
    public enum TransformType
    {
        LocalPosition, LocalEulerAngle, LocalScale
    }

    public interface ITransData
    {
        void Initialize();
    }

    /// <summary>
    /// WormholeSrc.SetWormholeAPIConfig finds implementers among its own and child components and
    /// calls SetAuthInfo only on those whose GetAIWormholeType equals the requested type string by
    /// ordinal, case-sensitive comparison.
    /// </summary>
    public interface ISetAIAuth
    {
        /// <summary>
        /// Receives the configJson string passed to SetWormholeAPIConfig unchanged; parsing it is
        /// left to the implementer.
        /// </summary>
        void SetAuthInfo(string authJsonString);
        string GetAIWormholeType();
    }
}

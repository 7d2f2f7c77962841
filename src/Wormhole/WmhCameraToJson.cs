/*
 * Supplies a StartTransData entry that only calls the inherited OnStartTransData. The class
 * declares no fields and no events, so it converts nothing and drives nothing of its own.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityVIP;
using SimpleJSON;
using System.Runtime.InteropServices.ComTypes;

namespace Wormhole
{
    /// <summary>
    /// ===================================
    /// 功能描述：Wormhole组件插件之用于把摄像头图像转换为Json代码，并用Json中不同的数据驱动关联的事件
    /// 
    /// 使用方法：创建一个空物体，挂载该组件，在组件上选择和识图站ImageReaderPort插件的关联关系，
    /// 注意需要在Inspector面板里进行事件关联UnityEvents的绑定
    /// 
    ///
    /// 功能“摄像头图像转Json数据”，每一个虫洞组件包含4个功能部分，一是传入数据对象引用、二是数据转码过程，三是数据默认驱动来源，四是驱动的虫洞输出口
    /// 
    /// 注意，这个虫洞是在视觉识图插件VisionIdentification，摄像头数据口插件ImageDataPort，还有一个百度AI站点BaiduVisionAPIPort的插件环境下开发的、依赖了这个插件的虫洞组件，单独脱离这个插件环境，这个虫洞组件无法使用
    ///==================================
    /// 开发技术：C#
    /// 开发平台：Unity 3D
    ///==================================
    /// 完成日期：2021-11-08
    ///==================================
    /// 更新履历:
    /// 2021-11-08
    /// 虫洞从具体的一个类拆分为基类和不同输入输出数据类型的引用，将继承关系从类变为接口
    /// 
    /// 2021-11-07
    /// 虫洞的基类抽象出接口，数据接收和驱动事件接口、数据纯数据处理加工接口，具体的虫洞继承接口
    /// 
    /// 2021-10-31
    /// 第一版流程骨架初步建立：以封装的数据接收事件和件操作接转方法为节点、以线段连接数据，数据驱动联系的事件，形成完整的数据转接过程和数据驱动计算
    /// 
    /// ==================================
    /// </summary>
    public class WmhCameraToJson : WormHoleBase
    {
        /// <summary>
        /// 启动数据转换
        /// </summary>
		public void StartTransData()
		{
			// No step follows this call. Whatever happens when this wormhole starts is exactly
			// what WormHoleBase.OnStartTransData does.
			OnStartTransData();
		}
    }
}

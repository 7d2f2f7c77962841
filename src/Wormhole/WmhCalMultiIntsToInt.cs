using UnityEngine;
using UnityEngine.Events;
namespace Wormhole
{
    /// <summary>
    /// ===================================
    /// 功能描述：传输两个int类型数据作相乘运算，得到的结果int值作为参数驱动关联的事件
    /// 
    /// 注意需要在Inspector面板里进行事件关联UnityEvents的绑定
    /// 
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
	public class WmhCalMultiIntsToInt : WormHoleBase
	{
		/// <summary>
		/// 被乘数
		/// </summary>
		[Header("被乘数")]
		public int multiplicand = 0;
		/// <summary>
		/// 乘数
		/// </summary>
		[SerializeField]
		[Header("乘数")]
		public int multiplier = 10;

		/// <summary>
		/// 被乘数属性
		/// </summary>
		public int Multiplicand { get => multiplicand; set => multiplicand = value; }
		/// <summary>
		/// 乘数属性
		/// </summary>
		public int Multiplier { get => multiplier; set => multiplier = value; }
		/// <summary>
		/// 计算结果
		/// </summary>
		private int value = 0;

		/// <summary>
		/// 【方法参数必须是int值】启动前要先确保Multiplicand、Multiplier已赋值
		/// </summary>
		[Header("【方法参数必须是int值】启动前要先确保Multiplicand、Multiplier已赋值")]
		public UnityEvent drivingEventByResult;
		/// <summary>
		/// 虫洞转换
		/// </summary>
		public void StartTransData()
		{
			// The start step runs before the product is computed.
			OnStartTransData();
			// The multiplier defaults to 10, so 7 gives 70. In the default unchecked context an
			// overflowing product wraps: 100000 * 100000 gives 1410065408.
			value = multiplicand * multiplier;
			// With no event, the product stays in value only, and transferring is unchanged.
			if (drivingEventByResult != null)
			{
				DriveEventWithInt(drivingEventByResult,value, out transferring);
			}
		}
		/// <summary>
		/// 设置虫洞通道的被乘数属性值
		/// </summary>
		/// <param name="i"></param>
		public void SetMultiplicand(int i)
		{
			Multiplicand = i;
		}
		/// <summary>
		/// 设置虫洞通道的乘数属性值
		/// </summary>
		/// <param name="i"></param>
		public void SetMultiplier(int i)
		{
			Multiplier = i;
		}
	}
}

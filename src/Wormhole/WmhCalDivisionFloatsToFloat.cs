using UnityEngine;
using UnityEngine.Events;
namespace Wormhole
{
    /// <summary>
    /// ===================================
    /// 功能描述：传输两个float类型数据作相除运算，得到的结果float值作为参数驱动关联的事件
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
	public class WmhCalDivisionFloatsToFloat : WormHoleBase
	{
		/// <summary>
		/// 被除数
		/// </summary>
		[Header("被除数")]
		public float dividend = 0;
		/// <summary>
		/// 除数
		/// </summary>
		[SerializeField]
		[Header("除数")]
		public float divisor = 10;

		/// <summary>
		/// 当除数为0的时候，是否浮动为一个固定的数，如0.0001，设置该值可以保障虫洞不中断，但是除数为0也会按给定的这个值进行计算
		/// </summary>
		[Header("当除数为0的时候，是否浮动为一个固定的数，如0.0001，设置该值可以保障虫洞不中断，但是除数为0也会按给定的这个值进行计算")]
		public float divisorWhenZero=0;//当divisorWhenZero不为0的时候，除数为0时则用divisorWhenZero做除数，不触发错误，保持虫洞畅通
		/// <summary>
		/// 被除数属性
		/// </summary>
		public float Dividend { get => dividend; set => dividend = value; }
		/// <summary>
		/// 除数属性
		/// </summary>
		public float Divisor { get => divisor; set => divisor = value; }
		/// <summary>
		/// 计算结果
		/// </summary>
		private float value = 0;

		/// <summary>
		/// 【方法参数必须是float值】启动前要先确保Dividend、Divisor已赋值
		/// </summary>
		[Header("【方法参数必须是float值】启动前要先确保Dividend、Divisor已赋值")]
		public UnityEvent drivingEventByResult;
		/// <summary>
		/// 虫洞转换
		/// </summary>
		public void StartTransData()
		{
			// The fallback goes into a local, so divisorWhenZero never overwrites the configured
			// divisor field, and a later non-zero divisor is used again as set.
			float _divisor;
			// This is an exact comparison. A tiny non-zero divisor such as 0.00001 passes through
			// and can give a very large result.
			if (divisor != 0)
			{
				_divisor = divisor;
			}
			else
			{
				// The substitute is used only when it is itself non-zero. For example, dividend 5,
				// divisor 0 and divisorWhenZero 0.5 give 10.
				if (divisorWhenZero != 0)
				{
					_divisor = divisorWhenZero;
				}
				else
				{
					// With both values zero the call stops here: OnStartTransData does not run,
					// value keeps its previous result and no event is driven.
					Debug.LogError("WmhCalDivisionFloatsToFloat虫洞除数不能为0");
					return;
				}
			}
			
			// The start step runs only after a usable divisor has been settled.
			OnStartTransData();
			value = dividend / _divisor;

			if (drivingEventByResult != null)
			{
				DriveEventWithFloat(drivingEventByResult,value, out transferring);
			}
		}
		/// <summary>
		/// 设置虫洞通道的被除数属性值
		/// </summary>
		/// <param name="i"></param>
		public void SetDividend(float i)
		{
			Dividend = i;
		}
		/// <summary>
		/// 设置虫洞通道的除数属性值
		/// </summary>
		/// <param name="i"></param>
		public void SetDivisor(float i)
		{
			Divisor = i;
		}

		
	}
}

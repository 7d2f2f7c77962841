/*
 * Compares an incoming float with threshold using the chosen NumberCompareType and drives
 * drivingEventByBoolOut with the bool result. Equality tests use Mathf.Approximately, so they
 * tolerate float rounding instead of requiring exact bits.
 */
using UnityEngine;
using UnityEngine.Events;
namespace Wormhole
{
    /// <summary>
    /// Wormhole组件插件之WmhFloatToBool
    ///功能描述：Wormhole组件插件，用于把float数值与阈值按选定的比较方式比较，得到bool值，并用这个bool值作为参数，驱动关联的事件
    ///==================================
    /// 开发技术：C#
    /// 开发平台：Unity 3D
    ///==================================
    /// 完成日期：2021-11-09
    ///==================================
    /// 更新履历:
    /// 2021-11-09
    /// 虫洞的整个工作过程基本按照传输介质是形成了办法和规则
    /// 新增该类型虫洞
    /// 
    /// 
    /// 2021-11-08
    /// 虫洞从具体的一个类拆分为基类和不同输入输出数据类型的引用，将继承关系从类变为接口
    /// 
    /// 2021-11-07
    /// 虫洞的基类抽象出接口，数据接收和驱动事件接口、数据纯数据处理加工接口，具体的虫洞继承接口
    /// 
    /// 2021-11-03
    /// 第一版流程骨架初步建立：以封装的数据接收事件和件操作接转方法为节点、以线段连接数据，数据驱动联系的事件，形成完整的数据转接过程和数据驱动计算
    /// 
    /// ==================================
    /// </summary>
    public class WmhFloatToBool : WormHoleBase
    {
		/// <summary>
		/// 转换时和阈值比较的类型，等于、不等于、大于、小于、大于等于、小于等于
		/// </summary>
		[Header("转换时和阈值比较的类型，等于、不等于、大于、小于、大于等于、小于等于")]
		public NumberCompareType compareThresholdType;
		/// <summary>
		/// 用于数值转布尔做比较的阈值
		/// </summary>
		[Header("用于数值转布尔做比较的阈值")]
		public float threshold;

		/// <summary>
		/// Keeps the result of the last comparison.
		/// </summary>
		bool value;

        
		/// <summary>
		/// 【参数必须是bool类型】转换成Bool值后，以该布尔值（bool）为参数的事件
		/// </summary>
		[Header("【参数必须是bool类型】转换成Bool值后，以该布尔值（bool）为参数的事件")]
		public UnityEvent drivingEventByBoolOut;


		/// <summary>
		/// 虫洞转换
		/// </summary>
		/// <param name="_value">参与比较的数值</param>
		public void StartTransData(float _value)
        {
			OnStartTransData();
			switch (compareThresholdType)
			{
				case NumberCompareType.Equal:
					// With threshold 0.3, an input of 0.1f + 0.2f counts as equal even though the
					// two floats differ in their last bits.
					value = Mathf.Approximately(_value, threshold);
					break;
				case NumberCompareType.NotEqual:
					value = !Mathf.Approximately(_value, threshold);
					break;
				case NumberCompareType.Greater:
					value = _value > threshold;
					break;
				case NumberCompareType.Lesser:
					value = _value < threshold;
					break;
				case NumberCompareType.GreaterEqual:
					// With threshold 1, an input of 0.9999999 fails the strict test but is
					// approximately equal, so the result is true.
					value = _value > threshold || Mathf.Approximately(_value, threshold);
					break;
				case NumberCompareType.LesserEqual:
					value = _value < threshold || Mathf.Approximately(_value, threshold);
					break;
				default:
					// Any value outside the listed cases is compared as Equal.
					value = Mathf.Approximately(_value, threshold);
					break;
			}
			if (drivingEventByBoolOut != null)
			{
				// The out value goes to drivenByFirstDatum, not to transferring as in the other
				// wormholes here.
				DriveEventWithBool(drivingEventByBoolOut, value, out drivenByFirstDatum);
			}
		}




	}
}

/*
 * Pairs a data-driving category with an inspector-assigned UnityEvent to fire for it.
 */
using System;
using UnityEngine;
using UnityEngine.Events;

namespace Wormhole
{
	[Serializable]
	public class DataDrivingEvent
	{
		/// <summary>
		/// 数据转换（传输？类型转换？）的类别
		/// 例如3D模型转2D图片，则为“模型转图片”
		/// 又如：某文件中满足特定条件的行被提取出来，则为“文件内容提取（筛选过滤）”
		/// </summary>
		[Header("数据的驱动类型")]
		public DrivingType drivingType;
		[Header("数据的驱动类型")]
		public UnityEvent targetEvent;
	}
}

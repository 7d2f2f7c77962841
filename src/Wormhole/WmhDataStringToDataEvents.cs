/*
 * Parses a string of "|"-separated sections, each a key and a value split at ":". Sections are B
 * (a run of 1/0 characters), I (comma-separated ints), F (comma-separated floats) and S
 * (comma-separated strings). ParseResult fills four result lists, and DriveEvent then passes item
 * i of each list to event i of the matching array. For example, "B:101|I:3,x|F:1.5|S:a,b" gives
 * bools [true,false,true], ints [3,0], floats [1.5] and strings ["a","b"]. A list is cleared only
 * when its key appears, so a section missing from a later string keeps its earlier values, and
 * those are driven again.
 */
using UnityEngine;
using UnityEngine.Events;
using System;
using System.Collections.Generic;
using System.Globalization;
namespace Wormhole
{
    /// <summary>
    /// Wormhole组件插件之WmhDataStringToDataEvents
    ///功能描述：Wormhole组件插件，不同于以JSON和XML代码为数据处理的，需要带引擎来的接线员，可以把数据做其他形式的字符串编码，这个虫洞比较像一个自动化的PLC车间或者柔性流水线的作业过程，当把货物信息（仙子片形态的巨大加工中心）贴在某个托盘上，托盘随着流水线的运转
    ///会机械式地经过不同位置的加工站，这些加工站会自动识别这些托盘上面的数据，一对一、自动化地进行处理
    /// </summary>
    public class WmhDataStringToDataEvents : WormHoleBase
    {
		/// <summary>
		/// 【方法参数必须是bool值】字符串中B：字符到竖线|之间的1和0标记的数组，按顺序驱动事件数组中对应的事件
		///   </summary>
		[Header("【方法参数必须是bool值】字符串中B：字符到竖线|之间的1和0标记的数组，按顺序驱动事件数组中对应的事件")]
		public DispBoolToEvent[] drivingEventByBools;
		/// <summary>
		/// 【方法参数必须是int值】字符串中I：字符到竖线|之间的逗号分隔的整数数组，按顺序驱动事件数组中对应的事件
		///   </summary>
		[Header("【方法参数必须是int值】字符串中I：字符到竖线|之间的逗号分隔的整数数组，按顺序驱动事件数组中对应的事件")]
		public UnityEvent[] drivingEventByInts;
		/// <summary>
		/// 【方法参数必须是float值】字符串中F：字符到竖线|之间的逗号分隔的小数数组，按顺序驱动事件数组中对应的事件
		///   </summary>
		[Header("【方法参数必须是float值】字符串中F：字符到竖线|之间的逗号分隔的小数数组，按顺序驱动事件数组中对应的事件")]
		public UnityEvent[] drivingEventByFloats;
		/// <summary>
		/// 【方法参数必须是string值】字符串中S：字符到竖线|之间的逗号分隔的字符串数组，按顺序驱动事件数组中对应的事件
		///   </summary>
		[Header("【方法参数必须是string值】字符串中S：字符到竖线|之间的逗号分隔的字符串数组，按顺序驱动事件数组中对应的事件")]
		public UnityEvent[] drivingEventByStrings;

		/// <summary>
		/// Holds the most recent input string.
		/// </summary>
		private string dataString = "";

		/// <summary>
		/// These lists live across calls and are cleared per section inside ParseResult.
		/// </summary>
		protected List<bool> resultBools = new List<bool>();
		protected List<int> resultInts = new List<int>();
		protected List<float> resultFloats = new List<float>();
		protected List<string> resultStrings = new List<string>();
		/// <summary>
		/// 虫洞转换
		/// </summary>
		/// <param name="_dataString">数据字符串</param>
		public void StartTransData(string _dataString)
        {
            OnStartTransData();
            dataString = _dataString;
			// Parsing must finish before DriveEvent reads the lists.
			ParseResult(dataString);
			haveResultData = true;

			DriveEvent();
		}
		/// <summary>
		/// 将数据进行转换
		/// </summary>
		private void ParseResult(string _tempString)
		{
			// For a null or empty string the lists keep their old contents. StartTransData still
			// drives them afterwards.
			if (string.IsNullOrEmpty(_tempString))
			{
				return;
			}
			//第一步先根据竖线|进行分串
			string[] mainStrings = _tempString.Split('|');
			if (mainStrings != null)
			{
				for (int i = 0, iLen = mainStrings.Length; i < iLen; i++)
				{
					//第二步，根据冒号分作两段，第一段是前面的键，第二个是后面的值
					string[] keyPairStrings =  mainStrings[i].Split(':');
					if (keyPairStrings.Length==2)
					{
						string keyValue =  keyPairStrings[0];
						// Keys are trimmed and case-insensitive, so " b " matches B. The value
						// side is not trimmed.
						keyValue = keyValue.ToUpper().Trim();
						if (keyValue == "B")
						{
							//第三步，逐个字符判断是否等于'1'
							string boolStrings = keyPairStrings[1];
							resultBools.Clear();
							if (!string.IsNullOrEmpty(boolStrings))
							{
								for (int j = 0, jLen = boolStrings.Length; j < jLen; j++)
								{
									// Any character other than '1' gives false. "B: 10" yields
									// false, true, false because the leading space counts as a
									// character.
									resultBools.Add( boolStrings[j] == '1');

								}
							}

						}
						else if (keyValue == "I")
						{
							//第四步，根据逗号进行数组分割，并逐一判断转换为整数类型
							string[] intStrings = (keyPairStrings[1]).Split(',');
							resultInts.Clear();
							if (intStrings != null)
							{
								for (int j = 0, jLen = intStrings.Length; j < jLen; j++)
								{
									int tempInt = 0;
									
									// A failed parse still adds 0 so that later values stay
									// aligned with their event slots. The log reports section
									// index i and item index j.
									if (!int.TryParse(intStrings[j].Trim(), out tempInt))
									{
										   Debug.Log("第" + i.ToString() + "个串口字符段的第" + j.ToString() + "个数据解析为整数失败");
									}
									resultInts.Add(tempInt);
								
								}
							}
						}
						else if (keyValue == "F")
						{
							//第五步，根据逗号进行数组分割，并逐一判断转换为浮点数类型
							string[] floatStrings = (keyPairStrings[1]).Split(',');
							resultFloats.Clear();
							if (floatStrings != null)
							{
								for (int j = 0, jLen = floatStrings.Length; j < jLen; j++)
								{
									float tempFloat = 0;

									// Parsing with the invariant culture keeps "1.5" readable
									// under any system locale. Commas never reach here because
									// they were already split on.
									if (!float.TryParse(floatStrings[j].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out tempFloat))
									{
										  Debug.Log("第" + i.ToString() + "个串口字符段的第" + j.ToString() + "个数据解析为小数失败");
									}
									resultFloats.Add(tempFloat);
									
								}
							}
						}
						else if (keyValue == "S")
						{
							//第五步，根据逗号进行数组分割，作为字符串类型
							string[] stringStrings = (keyPairStrings[1]).Split(',');
							resultStrings.Clear();
							if (stringStrings != null)
							{
								for (int j = 0, jLen = stringStrings.Length; j < jLen; j++)
								{
									// String items keep their spaces, unlike ints and floats: "a,
									// b" gives "a" and " b".
									resultStrings.Add(stringStrings[j]);
								
								}
							}
						}

					}
				}

			}
			haveResultData = true;
		}
		/// <summary>
		/// 驱动事件
		/// </summary>
		private void DriveEvent()
		{
			
			// Pairs are matched by index. Values beyond the event array are ignored, and events
			// with no value are not driven.
			if (resultBools != null && drivingEventByBools != null)
			{
				for (int i = 0, iLen = resultBools.Count; i < iLen; i++)
				{
					// A bool entry is driven only while its GameObject is active in the hierarchy.
					// It calls Show directly and sets transferring itself.
					if (i < drivingEventByBools.Length && i >= 0 && drivingEventByBools[i] != null && drivingEventByBools[i].gameObject.activeInHierarchy)
					{
						drivingEventByBools[i].Show(resultBools[i]);
						transferring = true;
					}

				}
			}
			if (resultInts != null && drivingEventByInts != null)
			{
				for (int i = 0, iLen = resultInts.Count; i < iLen; i++)
				{
					if (i < drivingEventByInts.Length && i >= 0 && drivingEventByInts[i] != null)
					{
						// transferring ends up holding the out value from the last event driven in
						// this pass.
						DriveEventWithInt(drivingEventByInts[i], resultInts[i], out transferring);
					}

				}
			}

			if (resultFloats != null && drivingEventByFloats != null)
			{
				for (int i = 0, iLen = resultFloats.Count; i < iLen; i++)
				{
					if (i < drivingEventByFloats.Length && i >= 0 && drivingEventByFloats[i] != null)
					{
						DriveEventWithFloat(drivingEventByFloats[i], resultFloats[i], out transferring);
					}

				}
			}

			if (resultStrings != null && drivingEventByStrings != null)
			{
				for (int i = 0, iLen = resultStrings.Count; i < iLen; i++)
				{
					if (i < drivingEventByStrings.Length && i >= 0 && drivingEventByStrings[i] != null)
					{
						DriveEventWithString(drivingEventByStrings[i], resultStrings[i], out transferring);
					}

				}
			}

		}


		/// <summary>
		/// 结束数据转换过程，解除数据对象的锁定状态，启动虫洞链条后面的更新驱动事件
		/// </summary>
		public override void EndTransData()
        {
            base.EndTransData();
			// Reset follows the base EndTransData call.
			Reset();//做过数据转换和归还控制权之后解除数据对象的锁定状态
		}
    }
}

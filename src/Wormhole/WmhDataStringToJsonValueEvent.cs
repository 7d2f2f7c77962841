/*
 * Parses the incoming string once with SimpleJSON. For each JsonElementEvent, it walks the entry's
 * slash-separated path and drives that entry's event with the string found. A plain segment
 * indexes an object by key, "[n]" indexes an array by position, and "[key=value]" picks the first
 * array element whose key field's Value equals value. ParseJsonPath consumes one segment per
 * recursive call. At the last segment, an object or array is sent as its JSON text and a scalar is
 * sent as its Value. Failed lookups log a message and drive nothing for that entry; the other
 * entries still run.
 */
using SimpleJSON;
using System;
using UnityEngine;
using UnityEngine.Events;

namespace Wormhole
{
    /// <summary>
    /// Wormhole组件插件之WmhDataStringToJsonValueEvents
    ///功能描述：Wormhole组件插件，用于把JSON字符串的数据转换为数据值，并驱动Inspector中指定的绑定事件
    ///
    ///该组件通过UnityEvent列表设置方法，与UnityEvenet关联一个JSON路径，从JSON字符串输入口传入数据后，将字符串解析为一个JSON代码结构对象，该结构对象内容包含了键值对 和数组
    ///然后再把Json路径逐级使用,隔开，得到一个Json路径数组，遍历这个Json路径数组，其中对象作为键名、数组以方括号定位，如：
    ///{
    ///   "input":"123",
    ///   "text":[
    ///                {
    ///                       "value":"456",
	///                       "foods":[
	///                                    {
	///                                        "name":"apple",
 	///                                        "price":"$3",
 	///                                        "sales":"10"
 	///                       		},
 	///                       		{
 	///                                        "name":"banana",
 	///                                        "price":"$1",
 	///                                        "sales":"100000"
 	///                       		}
 	///                                       ]
	///                },
	///                {
	///                        "value2":"555",
    ///                 },
	///                {
	///                        "value492":"5555",
	///                 }
	///         ],
    ///    "value":"success"
    ///}
    ///=⭐=⭐= 以下路径的Json数据值将被访问并分别获得字符串值
    /// 
    /// input
    /// text/[0]/value
    /// text/[0]/foods/[0]/name
    /// text/[0]/foods/[0]/sales
    /// text/[0]/foods/[0]/price
    /// text/value
    /// 
    /// =⭐=⭐=
    /// 
    ///其他常用的Json路径
    /// input
    /// text/[0]
    /// text/[0]/foods
    /// text/[0]/foods/[0]
    ///   text/[1]
    ///   text/[5]
    /// value
    ///
    /// 数据来源可以直接从组件输入链条中驱动，也可以先主动设置一个string字符串，然后使用Json路径驱动方法，按照设置的路径获得值并驱动事件，也可以用Json路径设置和设置字符串复合使用产生新字符串
    /// 
    /// 数据输出提供的方法有获得Json路径的值，获取完整了Json字符串，尝试输出Json路径设定的值的数据类型（可以用来排查数据），和I/O类似，数据输出并不影响数据的更新
    /// 
    /// 注意需要在Inspector面板里进行事件关联UnityEvents的绑定
    /// 其他用法：先把StringEvent1、EventWithPath和内置的敲门虫洞的输出事件绑定，就可以得到值，用敲门虫洞入口驱动时可以获得绑定给EventWithPath相关联的事件
    /// 
    ///
    /// 
    /// 一般情况下WormHole虫洞类都提供“打开虫洞入口，处理数据，关闭虫洞出口”的一条龙服务，但是姓有些上游虫洞的数据比较特殊，不支持使用这些一条龙服务的虫洞链条只负责要时能得到数据点的值，不参与数据加工处理过程，类似敲门虫洞的作用，为此准备了一个让数据中转继续继续转动的开关String
    ///
    /// 如此以来，就可以在Inspector面板里配置好操作的虫洞和Json路径，该虫洞可以被外部门注结束驱动，并驱动Inspector里绑定的事件
    /// ⭐另外，确保存在敲门虫洞，在没有敲门虫洞的情况下直接开启虫洞的临时性读取任务，可能对其他虫洞链条造成非预期的影响😄
    ///==================================
    /// 开发技术：C#
    /// 开发平台：Unity 3D
    ///==================================
    /// 完成日期：2021-10-28
    ///==================================
    /// 更新履历:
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
    public class WmhDataStringToJsonValueEvent : WormHoleBase
    {
		/// <summary>
		/// Json元素的值对应驱动的UnityEvent事件
		/// </summary>
		[Header("Json元素（路径索引）的值对应驱动的UnityEvent事件组")]
		public JsonElementEvent[] jsonElementEvents;

		/// <summary>
		/// Holds the most recent raw input string.
		/// </summary>
		private string dataString = "";
        /// <summary>
        /// 虫洞转换
        /// </summary>
        /// <param name="_dataString">Json字符串</param>
        public void StartTransData(string _dataString)
        {
            OnStartTransData();
            dataString = _dataString;
            // One parse is shared by every entry. If it yields null, each entry's ParseJsonPath
            // call logs and returns.
            JSONNode transedJson = JSON.Parse(dataString);
            // This is set regardless of whether parsing or any lookup succeeds.
            haveResultData = true;
            if (jsonElementEvents == null)
            {
                return;
            }
            // Entries run in array order and independently. A null entry or an empty path is
            // skipped.
            foreach (var jsonElementEvent in jsonElementEvents)
            {
                if (jsonElementEvent != null && !string.IsNullOrEmpty(jsonElementEvent.targetJsonPath)) 
                {
                    // Logs the number of segments. "text/[0]/value" gives 3.
                    Debug.Log("targetJsonPath:" + jsonElementEvent.targetJsonPath.Split('/').Length);
                    // A leading or doubled slash produces an empty segment. When it reaches the
                    // front of the path, the guard below stops it: "/input" splits to ["",
                    // "input"] and is rejected at once.
                    ParseJsonPath(transedJson, jsonElementEvent.targetJsonPath.Split('/'), jsonElementEvent.drivingEventByTargetJsonValue);
                }
            }
        }

		/// <summary>
		/// 解析JsonPath，进行递归式的分段处理，（如果数组没有给关键子，就直接取值，把代码Josn解析出来给字符串，如果有关键字那么主域带有这个属性的Json代码解析出来后，关键字设置为空，再进行递归处理，把剩下的JosnPath关键字相关位置的Json解析出来就可以了）
		/// </summary>
		/// <param name="_jsonNode"></param>
		/// <param name="_jsonPaths"></param>
		/// <param name="_targetEvent"></param>
		void ParseJsonPath(JSONNode _jsonNode,string[] _jsonPaths,UnityEvent _targetEvent)
        {
            if (_jsonNode == null)
            {
                Debug.Log("_jsonNode == null");
                return;
            }
            // Only the first segment is checked here. Later empty segments are caught when
            // recursion brings them to the front.
            if (_jsonPaths == null || _jsonPaths.Length==0 || string.IsNullOrEmpty( _jsonPaths[0]))
            {
                Debug.Log("ParseJsonPath条件不符，_jsonPaths== null || _jsonPaths.Length == 0 || string.IsNullOrEmpty(_jsonPaths[0])");
                return;
            }

            string tempJsonPath = _jsonPaths[0];
            // Leaf step: the last segment selects the value and the event is driven.
            if (_jsonPaths.Length==1)//遍历性的执行递归的过程中，只剩下一个Json路径元素时，递归结束
            {
                if (tempJsonPath.StartsWith("[") && tempJsonPath.EndsWith("]"))
                {
                    if (_jsonNode is JSONArray)
                    {
                        JSONArray arrayNode = _jsonNode.AsArray;
                    
                        if (tempJsonPath.Contains("="))
                        {
                            // For "[name=Tom]", '=' is at 5 and ']' at 9, so the key is
                            // Substring(1,4) = "name" and the value is Substring(6,3) = "Tom".
                            string tempJsonKey = tempJsonPath.Substring(1, tempJsonPath.IndexOf("=") - 1);
                            string tempJsonValue = tempJsonPath.Substring(tempJsonPath.IndexOf("=") + 1, tempJsonPath.IndexOf("]") - tempJsonPath.IndexOf("=") - 1);
                            // The first matching element wins, and it is sent as JSON text even if
                            // it is a scalar.
                            for (int i = 0; i < arrayNode.Count; i++)
                            {
                                if (arrayNode[i][tempJsonKey].Value == tempJsonValue)
                                {
                                    WormHoleBase.DriveEventWithString(_targetEvent, arrayNode[i].ToString(), out transferring);
                                    return;
                                }
                            }
                            // When no element matches, a warning is logged and nothing is driven.
                            Debug.LogWarning("没有找到对应属性" + tempJsonKey + "值为" + tempJsonValue + "的Json节点");
                            return;
                        }
                        else
                        {
                            int indexInt;
                            // "[2]" gives Substring(1,1) = "2". Text that is not an integer, such
                            // as "[x]", falls through to the warning.
                            if (int.TryParse(tempJsonPath.Substring(1, tempJsonPath.IndexOf("]") - 1), out indexInt))
                            {
                                // Containers are sent as JSON text and scalars as their plain
                                // Value.
                                if (arrayNode[indexInt] is JSONObject || arrayNode[indexInt] is JSONArray)
                                {
                                    WormHoleBase.DriveEventWithString(_targetEvent, arrayNode[indexInt].ToString(), out transferring);
                                }
                                else
                                {
                                    WormHoleBase.DriveEventWithString(_targetEvent, arrayNode[indexInt].Value.ToString(), out transferring);
                                }
                                return;
                            }
                            Debug.LogWarning("数组索引格式不正确");
                            return;
                        }
                    }

                    else
                    {
                        // A bracket segment applied to a non-array node stops the walk.
                        Debug.LogWarning("当前节点不是Json数组，索引路径却用数组表达式，索引中断");
                        return;
                    }
                }
                else
                {
                    // At the leaf, a plain segment is an object key. The same container-or-scalar
                    // rule picks the string that is sent.
                    JSONNode valueNode = _jsonNode[tempJsonPath];
                    WormHoleBase.DriveEventWithString(_targetEvent, valueNode is JSONObject || valueNode is JSONArray ? valueNode.ToString() : valueNode.Value.ToString(), out transferring);
                    return;
                }
            }
            //⭐当不是只剩下最后一个路径元素时，执行递归过程，截短路径，分段递归处理
            else
            {
                // Copies the rest of the path for the recursive call. ["text","[0]","value"]
                // becomes ["[0]","value"].
                string[] tempArray = new string[_jsonPaths.Length - 1];
                for (int i = 1, iLen = _jsonPaths.Length; i < iLen; i++)
                {
                    tempArray[i - 1] = _jsonPaths[i];
                }
                //如果是带方括号的数组元素，以数组格式索引数据
                if (tempJsonPath.StartsWith("[") && tempJsonPath.EndsWith("]"))
                {
                    // A bracket segment in the middle of a path also requires the current node to
                    // be an array.
                    if (!(_jsonNode is JSONArray))
                    {
                        Debug.LogWarning("当前节点不是Json数组，索引路径却用数组表达式，索引中断");
                        return;
                    }
                    JSONArray arrayNode = _jsonNode.AsArray;
                    
                    // The key and value are cut out the same way as in the leaf case, and the walk
                    // continues into the first match.
                    if (tempJsonPath.Contains("="))
                    {
                        string tempJsonKey = tempJsonPath.Substring(1, tempJsonPath.IndexOf("=") - 1);
                        string tempJsonValue = tempJsonPath.Substring(tempJsonPath.IndexOf("=") + 1, tempJsonPath.IndexOf("]") - tempJsonPath.IndexOf("=") - 1);

                        for (int i = 0; i < arrayNode.Count; i++)
                        {
                            if (arrayNode[i][tempJsonKey].Value == tempJsonValue)
                            {
                                ParseJsonPath(arrayNode[i], tempArray, _targetEvent);
                                return;
                            }
                        }
                        // If no element matches mid-path, the walk returns without a warning,
                        // unlike the leaf case.
                        return;
                    }
                    else
                    {
                        int indexInt;
                        if (int.TryParse(tempJsonPath.Substring(1, tempJsonPath.IndexOf("]") - 1), out indexInt))
                        {
                            // Continues into the element at that position with the shortened path.
                            ParseJsonPath(arrayNode[indexInt], tempArray, _targetEvent);
                            return;
                        }
                        Debug.LogWarning("数组索引格式不正确");
                        return;

                    }
                }

                //如果非方括号数组类型，以对象格式索引数据
                JSONNode tempNode = _jsonNode[tempJsonPath];
                // When the key lookup yields null, the missing segment is named in a warning and
                // nothing is driven.
                if (tempNode == null)
                {
                    Debug.LogWarning("当前JsonNode不包含路径所指示的节点：" + tempJsonPath);
                    return;
                }
                else
                {
                    ParseJsonPath(tempNode, tempArray, _targetEvent);
                    return;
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

    /// <summary>
    /// Json路径与其值驱动的事件
    /// </summary>
    [Serializable]
    public class JsonElementEvent
    {
        /// <summary>
        /// 目标节点的路径
        /// </summary>
        [Header("目标节点的路径,父子节点用斜杠/分隔，数组用[属性值=关键字]或者[序号]形式表达,如:children/[name=Tom]/friends/[3]/age")]
        public string targetJsonPath;
        /// <summary>
        /// 目标节点值驱动的事件
        /// </summary>
        [Header("【方法参数必须是string值】targetJsonPath值为String字符串时的事件驱动")]
        public UnityEvent drivingEventByTargetJsonValue;
    }
}

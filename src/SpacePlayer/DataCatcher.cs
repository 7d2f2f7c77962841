/*
 * Fetches data from a web endpoint, either on a timer or on demand, and routes parts of the JSON
 * result to driver components. Update calls CatchData every frequent seconds. CatchData builds the
 * request body from shared and local key/value pairs, sends it through WebRequestUtility, checks
 * the response envelope and passes its result node to ParseDatum. ParseDatum sets each matching
 * driver's valueNode and calls DriveStatus. Start disables catching when the host or the request
 * path is empty.
 */
using GeneralBehaviour;
using System;
using TFFrame.Networking;
using UnityEngine;

namespace SpacePlayer
{
    /// <summary>
    /// 数据抓取
    /// </summary>
    [Serializable]
    public class DataCatcher : MonoBehaviour
    {
        /// <summary>
        /// When this is empty, Start turns catching off for the lifetime of the component.
        /// </summary>
        [Header("请求数据的请求地址，如:/user/getUsersCount")]
        [SerializeField] protected string requestUrl;

        [Header("请求类型GET或POST")]
        [SerializeField] protected WebRequestUtility.MethodType methodType;

        [Header("请求数据时附带的数值，如：“name”和“诸葛亮”构成一对，“count”“3”构成一对)]")]
        [SerializeField] protected RequestParamKeyValue[] webRequestParams;

        /// <summary>
        /// Last result node given to ParseDatum, kept for subclasses and replaced on every
        /// successful catch.
        /// </summary>
        protected SimpleJSON.JSONNode resultJsonNode;

        /// <summary>
        /// 数据驱动单元，dataName是数据名称(可省略),dataNodeID是数据在JsonNode中的键名，driver是数据要驱动的主体
        /// </summary>
        [Header("数据驱动单元，dataName是数据名称(可省略),dataNodeID是数据在JsonNode中的键名，driver是数据要驱动的主体")]
        [SerializeField] public DatumDriverUnit[] datumDriverUnits;

        /// <summary>
        /// Zero or negative disables automatic catches, leaving CatchData to be called directly.
        /// </summary>
        [Header("抓取数据的频率,推荐3秒一次，如果要非自动抓取就设为0，则不会自动抓取")]
        public float frequent = 3;
        /// <summary>
        /// Stays true until Start finds an empty host or request path; CatchData checks it on each
        /// call, while Update keeps scheduling calls regardless.
        /// </summary>
        bool canCatch = true;
        float lastCatchTime;
        void Start()
        {
            if (string.IsNullOrEmpty(WebRequestUtility.hostUrl))
            {
                canCatch = false;
            }
            if (string.IsNullOrEmpty(requestUrl))
            {
                canCatch = false;
            }
        }



        /// <summary>
        /// lastCatchTime starts at 0, so with frequent 3 the first catch fires on the first frame
        /// at or after 3 seconds, and each later one 3 seconds after the previous catch time.
        /// </summary>
        void Update()
        {
            if (frequent > 0f && Time.time - lastCatchTime >= frequent)
            {
                lastCatchTime = Time.time;
                CatchData();
            }
        }

        /// <summary>
        /// Builds a flat JSON object from the shared base pairs in SpacePlayerManager, followed by
        /// this component's pairs, skipping any pair with an empty key or value. A key present in
        /// both lists appears twice. With one pair count/3 it returns {"count":"3"}; with no usable
        /// pairs it returns {}.
        /// </summary>
        string GetRequestParamsString()
        {
            string resultString = "{";
            for (int i = 0; i < SpacePlayerManager.Instance.webRequestBaseParams.Length; i++)
            {
                if (!string.IsNullOrEmpty(SpacePlayerManager.Instance.webRequestBaseParams[i].key) &&
                    !string.IsNullOrEmpty(SpacePlayerManager.Instance.webRequestBaseParams[i].value))
                {
                    resultString += "\"" + SpacePlayerManager.Instance.webRequestBaseParams[i].key + "\":" +
                        "\"" + SpacePlayerManager.Instance.webRequestBaseParams[i].value + "\",";
                }
            }
            for (int i = 0; i < webRequestParams.Length; i++)
            {
                if (!string.IsNullOrEmpty(webRequestParams[i].key) && !string.IsNullOrEmpty(webRequestParams[i].value))
                {
                    resultString += "\"" + webRequestParams[i].key + "\":" + "\"" + webRequestParams[i].value + "\",";
                }
            }
            if (resultString.EndsWith(","))
            {
                resultString = resultString.Remove(resultString.Length - 1);
            }
            resultString += "}";
            return resultString;
        }
        public virtual void CatchData()
        {
            Debug.Log("canCatch:" + canCatch);
            if (!canCatch)
            {
                return;
            }
            // Success needs an envelope with code 1 and a result node. A different code shows
            // errMsg, a missing result or a missing code shows a tip, and request failures arrive
            // in the second callback.
            WebRequestUtility.Request(this, requestUrl, methodType,
            GetRequestParamsString(), (obj) =>
            {
                SimpleJSON.JSONNode objJSONNode = SimpleJSON.JSONNode.Parse(obj.ToString());
                if (objJSONNode.HasKey("code"))
                {
                    if (objJSONNode["code"].AsInt == 1)
                    {
                        //有结果
                        if (objJSONNode.HasKey("result"))
                        {
                            ParseDatum(objJSONNode["result"]);
                        }
                        else
                        {
                            //没有结果
                            TipsWinManager.Instance.ShowTips("抓取数据出错:结果为空");
                        }
                    }
                    else
                    {
                        //不成功
                        TipsWinManager.Instance.ShowTips("抓取数据出错。" + (string)objJSONNode["errMsg"]);
                    }
                }
                else
                {
                    //缺少code
                    TipsWinManager.Instance.ShowTips("抓取数据出错。" + obj.ToString());
                }
            },
            "TEXT",
            (str) =>
            {
                TipsWinManager.Instance.ShowTips("抓取数据出错。" + str);
            });
        }

        /// <summary>
        /// Units with a dataNodeID pass that child node to every non-null driver, or log when the
        /// key is absent. Units without one hand the whole result node only to drivers that are
        /// CommonMultiDriveScriptBase, and their other drivers are skipped. Null units are ignored.
        /// </summary>
        public virtual void ParseDatum(SimpleJSON.JSONNode resultNode)
        {
            resultJsonNode = resultNode;
            foreach (DatumDriverUnit unit in datumDriverUnits)
            {
                if (unit != null && !String.IsNullOrEmpty(unit.dataNodeID))
                {
                    if (resultJsonNode.HasKey(unit.dataNodeID))
                    {
                        if (unit.drivers != null)
                        {
                            foreach (var driver in unit.drivers)
                            {
                                if (driver != null)
                                {
                                    driver.valueNode = resultJsonNode[unit.dataNodeID];
                                    driver.DriveStatus();
                                }
                            }
                        }
                    }
                    else
                    {
                        Debug.Log("抓取到的数据中不包含ID为【" + unit.dataNodeID + "】的数据");
                    }
                }
                else if (unit != null)
                {
                    //如果不指定得到的数值基于哪个节点，那么把获取到的值赋予给驱动数据
                    if (unit.drivers != null)
                    {
                        foreach (var driver in unit.drivers)
                        {
                            if (driver != null)
                            {
                                if (driver is CommonMultiDriveScriptBase)
                                {
                                    driver.valueNode = resultJsonNode;
                                    driver.DriveStatus();
                                }
                            }

                        }
                    }
                }
            }
        }

    }
}

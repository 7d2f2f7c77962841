/*
 * Polls a WeChat cloud function and passes the returned data to driver components. Update enables
 * fetching once a host URL exists, rebuilds the request URL whenever the access token changes, and
 * calls CatchDrivingData every frequence seconds. A successful reply is parsed twice: first the
 * outer response, then the JSON string in resp_data. ParseDatumForDriver then gives each
 * configured driver its value node and calls DriveStatus, after which catchedEvent fires.
 * Subclasses customize the request body and the parsing through the virtual methods.
 */
using DG.Tweening;
using SimpleJSON;
using System;
using System.Collections.Generic;
using TFFrame.Networking;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Video;

namespace SpacePlayer
{
    [Serializable]
    public class WeChatDataCatcher : MonoBehaviour
    {
        /// <summary>
        /// 请求api路径
        /// </summary>
        protected string _requestUrl;
        /// <summary>
        /// 抓取微信后台数据的频次.默认2s
        /// </summary>
        public float frequence = 2;

        /// <summary>
        /// Time of the last polling attempt, compared against frequence in Update.
        /// </summary>
        protected float lastCatchingTime;

        /// <summary>
        /// Stays false until WeChatRequestUtility.hostUrl becomes non-empty; CatchDrivingData does
        /// nothing before then.
        /// </summary>
        protected bool canCatch;
        /// <summary>
        /// 数据抓取器的请求参数键值对
        /// </summary>
        [Header("数据抓取器的请求参数键值对,需要用到内置的组织VAR-MACHINECODE")]
        [SerializeField]
        public RequestParamKeyValue[] weChatRequestParams;
        /// <summary>
        /// 结果Json
        /// </summary>
        protected JSONNode resultJsonNode;
        /// <summary>
        /// 数据驱动单元，数据对应的键ID和驱动脚本
        /// </summary>
        [Header("数据驱动单元，dataName是数据名称(可省略),dataNodeID是数据在JsonNode中的键名，driver是数据要驱动的主体")]
        [SerializeField]
        public DatumDriverUnit[] datumDriverUnits;

        /// <summary>
        /// 成功获取数据和客户的数据接收之后的后续操作
        /// </summary>
        public UnityEvent catchedEvent;


        protected virtual void Start()
        {
            // Starting the timer here delays the first poll by one full interval.
            lastCatchingTime = Time.time;
        }
        /// <summary>
        /// 执行数据的抓取
        /// </summary>
        public virtual void CatchDrivingData()
        {
            // A manual call fails silently until the host URL and the token-based request URL are
            // both ready.
            if (!canCatch)
            {
                return;
            }
            if (string.IsNullOrEmpty(_requestUrl))
            {
                return;
            }
            
            CallWeChatCloudFunction();
        }

        protected virtual void Update()
        {
            if (!canCatch)
            {
                // Once this flag is set it is never cleared, even if the host URL is emptied
                // later.
                if (!string.IsNullOrEmpty(WeChatRequestUtility.hostUrl))
                {
                    canCatch = true;
                }
            }

            // The URL is rebuilt when none exists yet or when it no longer contains the current
            // token, so a token refreshed by WeChatRequestManager is picked up on the next frame.
            // This reads WeChatRequestManager.Instance, so that object must exist once a token is
            // present.
            if (!string.IsNullOrEmpty(WeChatRequestUtility.token) && (string.IsNullOrEmpty(_requestUrl) || !_requestUrl.Contains(WeChatRequestUtility.token)))
            {
                _requestUrl = "/tcb/invokecloudfunction?access_token=" + WeChatRequestUtility.token +
                    "&env=" + (string.IsNullOrEmpty(WeChatRequestManager.Instance.env) ? "YOUR_CLOUD_ENV_ID" : WeChatRequestManager.Instance.env) +
                    "&name=" + (string.IsNullOrEmpty(WeChatRequestManager.Instance.functionName) ? "spaceplayercloud" : WeChatRequestManager.Instance.functionName);
            }
            // A frequence of zero or less turns off automatic polling, leaving only public calls
            // to CatchDrivingData.
            if (frequence > 0)
            {
                if (Time.time - lastCatchingTime > frequence)
                {
                    CatchDrivingData();
                    // The timestamp advances even when CatchDrivingData returned early, so
                    // attempts stay spaced by the interval. Example: with frequence 2, polls
                    // happen at about 2 s, 4 s, and so on after Start.
                    lastCatchingTime = Time.time;
                }
            }
        }

        protected void CallWeChatCloudFunction()
        {
            // The first callback handles the response text. The last callback receives a failure
            // string and shows it as a tip.
            WeChatRequestUtility.Request(this, _requestUrl, WeChatRequestUtility.MethodType.POST, GetRequestParamsString(),
            (obj) =>
            {
                Debug.Log("getData:" + obj.ToString());
                JSONNode json = JSONNode.Parse(obj.ToString());
                if (json.HasKey("errcode"))
                {
                    if (json["errcode"].AsInt == 0)
                    {
                        if (json.HasKey("resp_data"))
                        {
                            // resp_data is itself a JSON string and is parsed again to get the
                            // result object.
                            JSONNode resultNode = JSON.Parse(json["resp_data"].Value);

                            ParseDatumForDriver(resultNode);
                            // The event fires only after every driver has been updated.
                            catchedEvent?.Invoke();
                        }
                        else
                        {
                            TipsWinManager.Instance.ShowTips("抓取数据出错:结果为空", 0f);
                        }
                    }
                    else
                    {
                        TipsWinManager.Instance.ShowTips("抓取数据出错。" + (string)json["errmsg"], 0f);
                    }

                }
                else
                {
                    TipsWinManager.Instance.ShowTips("抓取数据出错。" + obj.ToString(), 0f);
                }
            }, "TEXT", (str) =>
            {
                TipsWinManager.Instance.ShowTips("抓取数据出错。" + str, 0f);
            });
        }

        protected virtual string GetRequestParamsString()
        {
            string str = "{";
            // The body is built by string concatenation: orgID comes first, followed by each
            // parameter whose key and value are both non-empty, inserted as written. Example:
            // parameters {a,1} and {b,""} produce {"orgID":"M","a":"1"} for machine code M.
            str = str + "\"orgID\":\"" + SpacePlayerManager.Instance.space.machineCode + "\",";
            for (int i = 0; i < weChatRequestParams.Length; i++)
            {
                if (!string.IsNullOrEmpty(weChatRequestParams[i].key) && !string.IsNullOrEmpty(weChatRequestParams[i].value))
                {
                    str += ("\"" + weChatRequestParams[i].key + "\":\"" + weChatRequestParams[i].value + "\",");
                }
            }
            // orgID always leaves a trailing comma, so this step always runs and removes the last
            // one before the closing brace.
            if (str.EndsWith(","))
            {
                str = str.Remove(str.Length - 1);
            }
            str += "}";
            return str;
        }

        /// <summary>
        /// 解析抓取的数据并传递给物体上的组件用以执行真正的数据驱动
        /// </summary>
        /// <param name="resultNode"></param>
        public virtual void ParseDatumForDriver(JSONNode resultNode)
        {
            // Only the "data" child of the parsed result is used, and it is kept in resultJsonNode
            // for subclasses.
            resultJsonNode = resultNode["data"];
            foreach (var _datumDriverUnit in datumDriverUnits)
            {
                if (_datumDriverUnit != null)
                {
                    if (!string.IsNullOrEmpty(_datumDriverUnit.dataNodeID))
                    {
                        if (resultJsonNode.HasKey(_datumDriverUnit.dataNodeID))
                        {
                            if (_datumDriverUnit.drivers != null)
                            {
                                foreach (BaseDatumDriver _baseDatumDriver in
                                    _datumDriverUnit.drivers)
                                {
                                    if (_baseDatumDriver != null)
                                    {
                                        // valueNode must be assigned before DriveStatus, because
                                        // every driver reads it there. Several drivers listed
                                        // under one ID all receive the same node.
                                        _baseDatumDriver.valueNode = resultJsonNode[_datumDriverUnit.dataNodeID];
                                        _baseDatumDriver.DriveStatus();
                                    }
                                }
                            }

                        }
                        else
                        {
                            Debug.Log("抓取到的数据中不包含ID为【" + _datumDriverUnit.dataNodeID + "】的数据");
                        }
                    }
                    else //如果不设置dataNodeID将直接获取resultNode，适用于复杂的多项数据通过同一个CommonMultiDriveScriptBase组件解析并驱动物体的需求
                    {
                        if (_datumDriverUnit.drivers != null)
                        {
                            foreach (BaseDatumDriver _baseDatumDriver in
                                _datumDriverUnit.drivers)
                            {
                                // The whole data node goes only to CommonMultiDriveScriptBase
                                // drivers; any other driver listed under an empty ID is skipped
                                // without a message.
                                if (_baseDatumDriver != null && _baseDatumDriver is CommonMultiDriveScriptBase)
                                {
                                    _baseDatumDriver.valueNode = resultJsonNode;
                                    _baseDatumDriver.DriveStatus();
                                }
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Plain data holder with public fields and no behaviour.
    /// </summary>
    public class SPAction
    {
        public string _id;
        public string avatarUrl;
        public string orderID;
        public string orgID;
        public string userOpenID;
        public string nickName;
        public int clickCount;
        public DateTime lastStartTime;
        public DateTime startTime;
        public DateTime lastTime;
    }

}

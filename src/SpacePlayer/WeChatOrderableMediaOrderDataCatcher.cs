/*
 * Polls for an on-demand media order and starts playback when one arrives. The request body adds
 * the type getMediaOrder, orderID CallOrder and this component's mediaID to the base parameters.
 * The inherited response handling calls the overridden ParseDatumForDriver, which runs the base
 * drivers and passes the returned mediaID and willPlayNum to SpacePlayerManager.CallOrder. When
 * CallOrder invokes its callback, a second request marks the media status with orderID
 * EndCallOrder. catchedEvent fires only after all of this has been started.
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
    public class WeChatOrderableMediaOrderDataCatcher : WeChatDataCatcher
    {
        /// <summary>
        /// 点播媒体的ID编号
        /// </summary>
        public string mediaID;
        
        public Action playedAction;

        protected override void Start()
        {
            base.Start();
        }  

        /// <summary>
        /// The fixed keys come before the parameters from the Inspector, and the same empty-entry
        /// filter and trailing-comma removal as the base class apply.
        /// </summary>
        protected override string GetRequestParamsString()
        {
            string str = "{";
            str += "\"type\":\"getMediaOrder\",";
            str = str + "\"orgID\":\"" + SpacePlayerManager.Instance.space.machineCode + "\",";
            str += "\"orderID\":\"CallOrder\",";
            str = str + "\"mediaID\":\"" + mediaID + "\",";
            for (int i = 0; i < weChatRequestParams.Length; i++)
            {
                if (!string.IsNullOrEmpty(weChatRequestParams[i].key) && !string.IsNullOrEmpty(weChatRequestParams[i].value))
                {
                    str += ("\"" + weChatRequestParams[i].key + "\":\"" + weChatRequestParams[i].value + "\",");
                }
            }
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
        public override void ParseDatumForDriver(JSONNode resultNode)
        {
            // The base call updates all configured drivers and sets resultJsonNode. Assigning it
            // again here gives the same "data" node.
            base.ParseDatumForDriver(resultNode);
            resultJsonNode = resultNode["data"];
            //调用媒体播放
            int willPlayNum = resultJsonNode["willPlayNum"].AsInt;
            // CallOrder receives the mediaID from the response, while the status update below
            // sends this component's mediaID field.
            SpacePlayerManager.Instance.CallOrder(resultJsonNode["mediaID"].Value, willPlayNum,
                () =>
                {
                    // The status body is fixed apart from orgID and mediaID; willPlayNum -2 and
                    // canSetOrder true are sent as literal values.
                    string strTemp = "{";
                    strTemp += "\"type\":\"setOrderableMediaStatus\",";
                    strTemp = strTemp + "\"orgID\":\"" + SpacePlayerManager.Instance.space.machineCode + "\",";
                    strTemp += "\"orderID\":\"EndCallOrder\",";
                    strTemp = strTemp + "\"mediaID\":\"" + mediaID + "\",";
                    strTemp += "\"willPlayNum\":-2,";
                    strTemp += "\"canSetOrder\":true}";
                    Debug.Log("sTrTemp:" + strTemp);
                    // The status request reuses the cloud-function URL built by the base Update,
                    // including whichever token was current when the URL was last rebuilt. Its
                    // reply is only logged or shown as a tip and drives nothing.
                    WeChatRequestUtility.Request(this, _requestUrl, WeChatRequestUtility.MethodType.POST,
                    strTemp,
                    (obj) =>
                    {
                        Debug.Log("setOrderableMediaStatus:" + obj.ToString());
                        JSONNode json = JSONNode.Parse(obj.ToString());
                        if (json.HasKey("errcode"))
                        {
                            if (json["errcode"].AsInt == 0)
                            {
                                if (json.HasKey("resp_data"))
                                {
                                    JSONNode nestedNode = JSON.Parse(json["resp_data"].Value);
                                    Debug.Log("nestedNode:" + nestedNode.ToString());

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
                });
        }
    }
}

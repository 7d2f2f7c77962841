/*
 * Provides a scene-wide instance that holds the cloud settings and keeps a WeChat access token
 * current. On Awake it registers itself as Instance and requests a token. A successful reply
 * stores the token in WeChatRequestUtility.token, which the data catchers watch to rebuild their
 * request URLs, and schedules the next refresh at half the reported lifetime.
 */
using DG.Tweening;
using SimpleJSON;
using System;
using TFFrame.Networking;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Video;

namespace SpacePlayer
{
    [Serializable]
    public class WeChatRequestManager : MonoBehaviour
    {
        /// <summary>
        /// 单例
        /// </summary>
        public static WeChatRequestManager Instance
        {
            get;
            set;
        }

        private void Awake()
        {
            // The most recently awakened manager replaces any earlier one as Instance.
            if (Instance != null)
            {
                Instance = null;
            }
            Instance = this;

            GetToken();
        }

        /// <summary>
        /// 微信小程序的AppID，一个SpacePlayer对应一个微信小程序，请不要轻易修改
        /// </summary>
        [Header("以下参数除非需要外接别的微信小程序时才需要填入重写，否则可置空采用默认设置")]
        public string appID = "";      
        /// <summary>
        /// AppSecret
        /// </summary>
        public string appSecret = "";
        /// <summary>
        /// 环境id编号
        /// </summary>
        public string env = "";
        /// <summary>
        /// 调用的云端函数的名称比如"spaceplayercloud"
        /// </summary>
        public string functionName = "";
        /// <summary>
        /// 当前场景所属的组织的机器码，根据机器码可以抓去属于指定组织的数据
        /// </summary>
        public static string orgID;
        /// <summary>
        /// 获取微信后台token
        /// </summary>
        void GetToken()
        {

            string _url;
            
            // If either credential is empty, a fixed token URL is used instead of one built from
            // the fields. The fields must therefore be set before Awake, for example in the
            // Inspector.
            if (string.IsNullOrEmpty(appID)||string.IsNullOrEmpty(appSecret))
            {
                _url = "/cgi-bin/token?grant_type=client_credential&appid=YOUR_APP_ID&secret=YOUR_APP_SECRET";
            }
            else
            {
                _url = "/cgi-bin/token?grant_type=client_credential&appid=" + appID + "&secret=" + appSecret;
            }

            WeChatRequestUtility.Request(this, _url, WeChatRequestUtility.MethodType.GET, "",
                    (obj) =>
                    {
                        JSONNode json = JSONNode.Parse(obj.ToString());
                        if (json.HasKey("access_token"))
                        {
                            // The refresh is scheduled by method name through Invoke, so renaming
                            // GetToken would stop it. Example: expires_in 7200 triggers the next
                            // fetch after 3600 seconds.
                            WeChatRequestUtility.token = json["access_token"].Value;
                            //token在expires_in秒后过期，过半时重新获取
                            Invoke("GetToken", json["expires_in"].AsFloat / 2);
                        }
                        else
                        {
                            // A failed reply only logs a warning and schedules no retry, so the
                            // existing token is kept until something calls GetToken again.
                            Debug.LogWarning("获取Token出错。" + obj.ToString());
                        }
                    }
                    , "TEXT",
                    (str) =>
                    {
                        Debug.LogWarning("获取Token出错。" + str);
                    }
               );
        }
    }
}

/*
 * Sends requests to hostUrl through WebRequestUtility's internal JoinUrl and Send, so timeout,
 * body encoding, GET query conversion and callbacks behave exactly as there. Only the host
 * differs; token is stored here but nothing in this class adds it to a request.
 */
using System;
using UnityEngine;

namespace TFFrame.Networking
{
    /// <summary>
    /// 向微信后台（获取token、调用云函数）发送请求：地址为hostUrl + 接口路径（路径中自带access_token等参数），
    /// 请求体为JSON，在owner上启动协程，成功时把返回文本交给onOk，失败时把错误信息交给onError
    /// </summary>
    public class WeChatRequestUtility
    {
        /// <summary>
        /// 请求类型
        /// </summary>
        public enum MethodType
        {
            GET,
            POST
        }

        /// <summary>
        /// 微信后台地址，默认微信官方接口；测试或本地运行时可指向本机的替代服务
        /// </summary>
        public static string hostUrl = "https://api.weixin.qq.com";

        /// <summary>
        /// 微信后台的access_token，由WeChatRequestManager获取
        /// </summary>
        public static string token;

        /// <summary>
        /// 向微信后台发送请求，参数同WebRequestUtility.Request
        /// </summary>
        public static void Request(MonoBehaviour owner, string path, MethodType method, string jsonBody, Action<object> onOk, string dataType, Action<string> onError)
        {
            // Any method other than POST is sent as GET.
            WebRequestUtility.Send(owner, WebRequestUtility.JoinUrl(hostUrl, path), method == MethodType.POST, jsonBody, onOk, dataType, onError);
        }
    }
}

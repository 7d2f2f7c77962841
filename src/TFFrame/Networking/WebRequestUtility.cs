/*
 * Sends JSON requests from a coroutine on a caller-supplied MonoBehaviour. Request joins hostUrl
 * and the path with JoinUrl and hands off to Send, which checks owner and starts SendRoutine. POST
 * sends the JSON as a raw UTF-8 body; GET turns flat string pairs into a query string via
 * AppendQuery. When the request ends, onOk gets text or bytes on success, or onError gets the
 * error message.
 */
using System;
using System.Collections;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Networking;

namespace TFFrame.Networking
{
    /// <summary>
    /// 向SpacePlayer数据服务器发送请求：地址为hostUrl + 接口路径，请求体为JSON（GET时转成查询参数），
    /// 在owner上启动协程，成功时把返回内容交给onOk，失败时把错误信息交给onError
    /// </summary>
    public class WebRequestUtility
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
        /// 数据服务器地址，如"http://127.0.0.1:5000"；为空时数据抓取器不工作
        /// </summary>
        public static string hostUrl = "";

        /// <summary>
        /// 请求超时（秒）
        /// </summary>
        const int timeout = 10;

        /// <summary>
        /// 向数据服务器发送请求
        /// </summary>
        /// <param name="owner">运行请求协程的组件</param>
        /// <param name="path">接口路径，如"/user/getUsersCount"（完整地址则不拼接hostUrl）</param>
        /// <param name="method">GET或POST</param>
        /// <param name="jsonBody">JSON请求参数，值都是字符串</param>
        /// <param name="onOk">成功时的回调，dataType为"TEXT"时参数为返回的文本，否则为返回的字节</param>
        /// <param name="dataType">返回数据的类型，"TEXT"</param>
        /// <param name="onError">失败时的回调，参数为错误信息</param>
        public static void Request(MonoBehaviour owner, string path, MethodType method, string jsonBody, Action<object> onOk, string dataType, Action<string> onError)
        {
            Send(owner, JoinUrl(hostUrl, path), method == MethodType.POST, jsonBody, onOk, dataType, onError);
        }

        internal static string JoinUrl(string host, string path)
        {
            // A path containing "://" is used as the full address, and an empty path returns the
            // host alone.
            if (string.IsNullOrEmpty(path) || path.Contains("://"))
            {
                return string.IsNullOrEmpty(path) ? host : path;
            }
            return (host ?? "").TrimEnd('/') + (path.StartsWith("/") ? path : "/" + path);
        }

        internal static void Send(MonoBehaviour owner, string url, bool post, string jsonBody, Action<object> onOk, string dataType, Action<string> onError)
        {
            if (owner == null)
            {
                // Called synchronously, before any coroutine starts.
                onError?.Invoke("请求的发起者不可用：" + url);
                return;
            }
            // The coroutine belongs to owner, so disabling or destroying owner stops the request,
            // and then neither callback runs.
            owner.StartCoroutine(SendRoutine(url, post, jsonBody, onOk, dataType, onError));
        }

        static IEnumerator SendRoutine(string url, bool post, string jsonBody, Action<object> onOk, string dataType, Action<string> onError)
        {
            UnityWebRequest request;
            if (post)
            {
                request = new UnityWebRequest(url, "POST");
                // An empty body is sent as "{}" so the server always receives a JSON object.
                request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(string.IsNullOrEmpty(jsonBody) ? "{}" : jsonBody));
                request.downloadHandler = new DownloadHandlerBuffer();
                request.SetRequestHeader("Content-Type", "application/json");
            }
            else
            {
                request = UnityWebRequest.Get(AppendQuery(url, jsonBody));
            }
            request.timeout = timeout;
            // The using covers the whole coroutine, so the request is disposed after either
            // callback has run.
            using (request)
            {
                yield return request.SendWebRequest();
                // Connection, HTTP-status and data-processing failures all count as non-success
                // and go to onError.
                if (request.result == UnityWebRequest.Result.Success)
                {
                    // Case-sensitive: any other value, including "text", delivers the raw bytes.
                    if (dataType == "TEXT")
                    {
                        onOk?.Invoke(request.downloadHandler.text);
                    }
                    else
                    {
                        onOk?.Invoke(request.downloadHandler.data);
                    }
                }
                else
                {
                    onError?.Invoke(request.error);
                }
            }
        }

        /// <summary>
        /// 把JSON参数（"键":"值"）转成查询参数附加在地址后面
        /// </summary>
        static string AppendQuery(string url, string jsonBody)
        {
            if (string.IsNullOrEmpty(jsonBody))
            {
                return url;
            }
            StringBuilder query = new StringBuilder();
            // Only pairs whose key and value are both quoted strings without inner quotes match;
            // numbers, booleans and nested objects are skipped, e.g. {"id":"7","n":3} yields
            // "id=7".
            foreach (Match m in Regex.Matches(jsonBody, "\"([^\"]*)\"\\s*:\\s*\"([^\"]*)\""))
            {
                // Both parts are escaped with Uri.EscapeDataString, so a space becomes %20.
                query.Append(query.Length == 0 ? "" : "&").Append(Uri.EscapeDataString(m.Groups[1].Value)).Append('=').Append(Uri.EscapeDataString(m.Groups[2].Value));
            }
            if (query.Length == 0)
            {
                return url;
            }
            // Uses "&" when the address already has a query string.
            return url + (url.Contains("?") ? "&" : "?") + query;
        }
    }
}

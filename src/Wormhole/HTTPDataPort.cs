/*
 * Sends HTTP requests through UnityWebRequest coroutines and delivers each result to callbacks, to
 * an event and to a FIFO queue. Ports are looked up or created per key through the static
 * dictionary. Awake keeps one Instance pointer and closes the previous one if it is open and not
 * registered. Every typed Send method funnels into SendRequest, which resolves the URL against
 * baseUrl, appends query parameters, builds the request, merges default and per-call headers, and
 * yields until the response arrives. ClosePort bumps a generation counter so requests still in
 * flight drop their results, and it clears queued responses.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace Wormhole
{
    /// <summary>
    /// HTTP 数据站：基于 UnityWebRequest，支持 GET / POST / 表单 / JSON / 原始字节 / 自定义请求头。
    /// </summary>
    public class HTTPDataPort : DataPortBase
    {
        /// <summary>
        /// Maps a caller-chosen key to its port; GetHTTPDataPort adds entries and OnDestroy removes
        /// every key that points at the destroyed component.
        /// </summary>
        public static Dictionary<string, Wormhole.HTTPDataPort> dicUrlToHTTPDataPorts = new Dictionary<string, Wormhole.HTTPDataPort>();
        /// <summary>
        /// Port that woke most recently; OnDestroy clears it only if it still refers to that
        /// component.
        /// </summary>
        public static Wormhole.HTTPDataPort Instance;

        [Header("HTTP 默认配置")]
        [Tooltip("基础 URL，可与相对路径拼接")]
        public string baseUrl;
        [Tooltip("默认请求超时（秒）")]
        public int timeoutSeconds = 30;

        public event Action<HTTPResponseResult> OnResponseReceived;

        private readonly Dictionary<string, string> defaultHeaders = new Dictionary<string, string>();
        private readonly Queue<HTTPResponseResult> responseQueue = new Queue<HTTPResponseResult>();
        /// <summary>
        /// Each request copies this at start; ClosePort increments it, so a request whose copy no
        /// longer matches discards its response without calling any callback.
        /// </summary>
        private int requestGeneration;

        internal bool portEnable { get; private set; } = true;

        /// <summary>
        /// The setter discards assignments, so the IsOpen writes in InitializePort and ClosePort
        /// have no effect and portEnable alone decides the state.
        /// </summary>
        public override bool IsOpen { get => portEnable; protected set { } }

        public static HTTPDataPort GetHTTPDataPort(GameObject gameObject, string urlKey)
        {
            // A null or empty key is stored and looked up as "default".
            if (string.IsNullOrEmpty(urlKey)) urlKey = "default";
            if (dicUrlToHTTPDataPorts.TryGetValue(urlKey, out Wormhole.HTTPDataPort http)) return http;
            var dp = gameObject.GetComponent<Wormhole.HTTPDataPort>();
            // Reuses the component already on the object unless another key already owns it; then
            // a new component is added, so each key gets its own port. Example: key "a" on a bare
            // object adds one component, then key "b" finds it registered and adds a second.
            if (dp == null || dicUrlToHTTPDataPorts.ContainsValue(dp)) dp = gameObject.AddComponent<Wormhole.HTTPDataPort>();
            // Add would throw on a duplicate key, but the TryGetValue above returned early for any
            // existing key.
            dicUrlToHTTPDataPorts.Add(urlKey, dp);
            return dp;
        }

        void Awake()
        {
            if (Instance != null)
            {
                if (Instance.IsOpen && !dicUrlToHTTPDataPorts.ContainsValue(Instance)) Instance.ClosePort();
                Instance = null;
            }
            Instance = this;
        }

        /// <summary>初始化数据站（可多次调用更新基础地址与默认头）</summary>
        public void InitializePort(string _baseUrl = null, Dictionary<string, string> headers = null, int timeout = 30)
        {
            // An empty argument keeps the previous baseUrl, so a call can update only the headers
            // or the timeout.
            if (!string.IsNullOrEmpty(_baseUrl)) baseUrl = _baseUrl;
            // A non-positive timeout falls back to 30 seconds; both 0 and -5 give 30.
            timeoutSeconds = timeout > 0 ? timeout : 30;
            // Defaults are replaced, not merged, so passing null headers also wipes any header
            // added through SetDefaultHeader.
            defaultHeaders.Clear();
            if (headers != null)
            {
                foreach (var kv in headers)
                    defaultHeaders[kv.Key] = kv.Value;
            }
            portEnable = true;
            IsOpen = true;
            Debug.Log("[HTTPDataPort] 初始化完成 | baseUrl: " + (baseUrl ?? "未设置"));
        }

        /// <summary>设置单条默认请求头</summary>
        public void SetDefaultHeader(string key, string value)
        {
            defaultHeaders[key] = value;
        }

        /// <summary>移除默认请求头</summary>
        public void RemoveDefaultHeader(string key)
        {
            defaultHeaders.Remove(key);
        }

        /// <summary>发送 GET 请求（模块化常用入口）</summary>
        public IEnumerator SendGet(string url, Dictionary<string, string> queryParams = null, Dictionary<string, string> headers = null,
            Action<HTTPResponseResult> doneAction = null, Action<string> failedAction = null)
        {
            // The body arguments are null here, and CreateWebRequest ignores bodies for GET in any
            // case.
            return SendRequest(url, "GET", queryParams, headers, null, null, null, null, doneAction, failedAction);
        }

        /// <summary>发送 POST JSON</summary>
        public IEnumerator SendPostJson(string url, string jsonBody, Dictionary<string, string> queryParams = null, Dictionary<string, string> headers = null,
            Action<HTTPResponseResult> doneAction = null, Action<string> failedAction = null)
        {
            return SendRequest(url, "POST", queryParams, headers, null, jsonBody, null, "application/json", doneAction, failedAction);
        }

        /// <summary>发送 POST 表单（application/x-www-form-urlencoded）</summary>
        public IEnumerator SendPostForm(string url, Dictionary<string, string> formFields, Dictionary<string, string> queryParams = null,
            Dictionary<string, string> headers = null, Action<HTTPResponseResult> doneAction = null, Action<string> failedAction = null)
        {
            // The form is only used when it has entries; an empty dictionary sends a POST with no
            // body.
            return SendRequest(url, "POST", queryParams, headers, formFields, null, null, null, doneAction, failedAction);
        }

        /// <summary>发送 POST 原始字节（可自定义 Content-Type）</summary>
        public IEnumerator SendPostRaw(string url, byte[] rawBody, string contentType = "application/octet-stream",
            Dictionary<string, string> queryParams = null, Dictionary<string, string> headers = null,
            Action<HTTPResponseResult> doneAction = null, Action<string> failedAction = null)
        {
            return SendRequest(url, "POST", queryParams, headers, null, null, rawBody, contentType, doneAction, failedAction);
        }

        /// <summary>
        /// 通用 HTTP 请求：支持 GET/POST/PUT/DELETE + 查询参数 + 表单 + JSON + 原始字节 + 请求头
        /// </summary>
        public IEnumerator SendRequest(string url, string method = "GET", Dictionary<string, string> queryParams = null,
            Dictionary<string, string> headers = null, Dictionary<string, string> formFields = null,
            string jsonBody = null, byte[] rawBody = null, string contentType = null,
            Action<HTTPResponseResult> doneAction = null, Action<string> failedAction = null)
        {
            // A disabled port reports failure through failedAction on the first step of the
            // coroutine and sends nothing.
            if (!portEnable)
            {
                failedAction?.Invoke("HTTP 数据站未启用");
                yield break;
            }

            int generation = requestGeneration;
            string fullUrl = BuildUrl(ResolveUrl(url), queryParams);
            // The method is upper-cased so that "get" matches the "GET" check in CreateWebRequest;
            // null or empty becomes GET.
            string httpMethod = string.IsNullOrEmpty(method) ? "GET" : method.ToUpperInvariant();
            UnityWebRequest request = null;
            try
            {
                request = CreateWebRequest(fullUrl, httpMethod, formFields, jsonBody, rawBody, contentType);
                request.timeout = timeoutSeconds;
                ApplyHeaders(request, MergeHeaders(headers));

                Debug.Log($"[HTTPDataPort] 发送请求 | {httpMethod} {fullUrl}");
                // Suspends the coroutine until the request completes, fails or hits
                // request.timeout.
                yield return request.SendWebRequest();

                // ClosePort ran while waiting: exit silently; the finally block still disposes the
                // request.
                if (generation != requestGeneration)
                    yield break;

                HTTPResponseResult result = BuildResponseResult(request);
                // Only successes reach the queue and OnResponseReceived; a failure is reported
                // only through the log and failedAction.
                if (result.success)
                {
                    EnqueueResponse(result);
                    doneAction?.Invoke(result);
                }
                else
                {
                    Debug.LogError($"[HTTPDataPort] 请求失败 | {httpMethod} {fullUrl} | {result.error}");
                    failedAction?.Invoke(result.error);
                }
            }
            finally
            {
                // Runs on every exit from the try, including the early yield break; request is
                // still null if CreateWebRequest threw.
                request?.Dispose();
            }
        }

        /// <summary>取出最近一次已完成请求的结果（队列）</summary>
        public HTTPResponseResult GetLatestResponse()
        {
            // Returns null when nothing is queued; Dequeue removes the item, so each response is
            // read once, oldest first.
            if (responseQueue.Count == 0) return null;
            return responseQueue.Dequeue();
        }

        /// <summary>取出最近一次响应正文（文本）</summary>
        public string GetLatestResponseText()
        {
            // Returns an empty string both when nothing is queued and when the response had no
            // text.
            return GetLatestResponse()?.text ?? string.Empty;
        }

        public static string BuildUrl(string url, Dictionary<string, string> queryParams)
        {
            // An empty url or no parameters returns the url unchanged.
            if (string.IsNullOrEmpty(url) || queryParams == null || queryParams.Count == 0)
                return url;

            var sb = new StringBuilder(url);
            sb.Append(url.Contains("?") ? "&" : "?");
            bool first = true;
            foreach (var kv in queryParams)
            {
                if (!first) sb.Append("&");
                sb.Append(Uri.EscapeDataString(kv.Key));
                sb.Append("=");
                sb.Append(Uri.EscapeDataString(kv.Value ?? string.Empty));
                first = false;
            }
            return sb.ToString();
        }

        public override void ClosePort()
        {
            portEnable = false;
            IsOpen = false;
            // Makes every request still awaiting its response discard the result.
            requestGeneration++;
            responseQueue.Clear();
            Debug.Log("[HTTPDataPort] 数据站已关闭");
        }

        protected virtual void OnEnable()
        {
            // Only re-enables the flag; responses cleared by the ClosePort call in OnDisable stay
            // cleared.
            portEnable = true;
        }

        protected virtual void OnDisable()
        {
            ClosePort();
        }

        void OnDestroy()
        {
            ClosePort();
            if (Instance == this) Instance = null;
            // Keys are copied into a list because removing entries while enumerating the
            // dictionary's own Keys would throw.
            foreach (var key in new List<string>(dicUrlToHTTPDataPorts.Keys))
                if (dicUrlToHTTPDataPorts[key] == this) dicUrlToHTTPDataPorts.Remove(key);
        }

        private string ResolveUrl(string url)
        {
            if (string.IsNullOrEmpty(url))
                return baseUrl ?? string.Empty;

            if (string.IsNullOrEmpty(baseUrl))
                return url;

            if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return url;

            return baseUrl.TrimEnd('/') + "/" + url.TrimStart('/');
        }

        private UnityWebRequest CreateWebRequest(string url, string method, Dictionary<string, string> formFields,
            string jsonBody, byte[] rawBody, string contentType)
        {
            // GET uses Unity's default GET request and ignores any form, JSON or raw body.
            if (method == "GET")
                return UnityWebRequest.Get(url);

            // A form wins over raw and JSON bodies; the contentType argument is not used on this
            // path.
            if (formFields != null && formFields.Count > 0)
            {
                var form = new WWWForm();
                foreach (var kv in formFields)
                    form.AddField(kv.Key, kv.Value ?? string.Empty);
                return UnityWebRequest.Post(url, form);
            }

            // Other methods (POST without a form, PUT, DELETE) use the generic constructor and
            // need an explicit buffer to receive the response body.
            var request = new UnityWebRequest(url, method);
            request.downloadHandler = new DownloadHandlerBuffer();

            // Raw bytes win over JSON when both are given; an empty contentType falls back to the
            // default for each body kind.
            if (rawBody != null)
            {
                request.uploadHandler = new UploadHandlerRaw(rawBody);
                request.SetRequestHeader("Content-Type", string.IsNullOrEmpty(contentType) ? "application/octet-stream" : contentType);
            }
            else if (!string.IsNullOrEmpty(jsonBody))
            {
                byte[] body = Encoding.UTF8.GetBytes(jsonBody);
                request.uploadHandler = new UploadHandlerRaw(body);
                request.SetRequestHeader("Content-Type", string.IsNullOrEmpty(contentType) ? "application/json" : contentType);
            }

            // With neither body the request goes out without an upload handler.
            return request;
        }

        private Dictionary<string, string> MergeHeaders(Dictionary<string, string> headers)
        {
            // Works on a copy so per-call headers never change defaultHeaders; a per-call value
            // replaces a default with the same key.
            var merged = new Dictionary<string, string>(defaultHeaders);
            if (headers == null) return merged;
            foreach (var kv in headers)
                merged[kv.Key] = kv.Value;
            return merged;
        }

        private static void ApplyHeaders(UnityWebRequest request, Dictionary<string, string> headers)
        {
            if (headers == null) return;
            foreach (var kv in headers)
            {
                // Empty keys are skipped and null values are sent as empty strings.
                if (string.IsNullOrEmpty(kv.Key)) continue;
                request.SetRequestHeader(kv.Key, kv.Value ?? string.Empty);
            }
        }

        private HTTPResponseResult BuildResponseResult(UnityWebRequest request)
        {
            var result = new HTTPResponseResult
            {
                responseCode = request.responseCode,
                success = request.result == UnityWebRequest.Result.Success,
                error = request.error
            };

            // Text and data are read here because SendRequest disposes the request right after
            // building the result.
            if (request.downloadHandler != null)
            {
                result.text = request.downloadHandler.text;
                result.data = request.downloadHandler.data;
            }

            return result;
        }

        private void EnqueueResponse(HTTPResponseResult result)
        {
            responseQueue.Enqueue(result);
            // Fired after queuing, so a handler can already dequeue this result.
            OnResponseReceived?.Invoke(result);
        }
    }
}

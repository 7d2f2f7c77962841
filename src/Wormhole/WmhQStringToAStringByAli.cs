/*
 * Sends one question to a chat-completion style HTTP endpoint and passes the answer text to a
 * UnityEvent<string>. The url, apiKey and model come from the inspector, from a JSON text asset
 * read in OnLoadConfig, or from SetAuthInfo. StartTransData serializes the request and runs
 * SendPostRequestAsync as a coroutine. When the call succeeds, ParseResult takes
 * choices[].message.content from the reply and drives drivingEventByLastDatum, and EndTransData
 * then stops the coroutine and resets. If any of the three settings is empty, no request is sent;
 * a test mode makes Update drive the event with a fixed text after two seconds.
 */
using SimpleJSON;
using System;
using System.Collections;
using System.Net.Http;
using System.Text;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;

namespace Wormhole
{
    #region 单步问答虫洞
    /// <summary>
    /// 通义千问的单步问答虫洞
    /// </summary>
    public class WmhQStringToAStringByAli : WormHoleBase, ISetAIAuth
    {
        [Header("数据虫洞请求参数,从阿里云获取,url、apikey、model为必填项")]
        [SerializeField]
        private string url = "";
        [SerializeField]
        private string apiKey = "";
        [SerializeField]
        private string model = "";

        [Header("【参数必须为String】虫洞转换输出的最后一个数据驱动的事件")]
        public UnityEvent<string> drivingEventByLastDatum;

        /// <summary>
        /// Holds the latest answer text extracted by ParseResult.
        /// </summary>
        protected string result = "";

        // 测试模式状态跟踪
        private bool isTestMode = false;
        private float startTestTime;
        private float testTimeDuration = 2f; // 测试模式2秒

        //总线程
        private Coroutine mainCoroutine;

        protected override void OnLoadConfig()
        {
            base.OnLoadConfig();
            // A missing or empty asset leaves the inspector values in place.
            TextAsset configText = Resources.Load<TextAsset>("WmhQuestionToAnswerStreamByAliCfg");
            if (configText == null || configText.text == "")
            {
                return;
            }
            SetAuthInfo(configText.text);//读取本地密钥文件进行AI配置
        }

        /// <summary>
        /// 设置并加载密钥，该方法用于XRTeamPort场景的AI配置授权
        /// </summary>
        public void SetAuthInfo(string authJsonString)
        {
            // Only keys present in the JSON overwrite the current settings, so a partial JSON
            // keeps the other values.
            JSONNode jsonNode = JSON.Parse(authJsonString);
            if (jsonNode.HasKey("url"))
            {
                url = jsonNode["url"].Value;
            }
            if (jsonNode.HasKey("apiKey"))
            {
                apiKey = jsonNode["apiKey"].Value;
            }
            if (jsonNode.HasKey("model"))
            {
                model = jsonNode["model"].Value;
            }
            Debug.Log("WmhQuestionToAnswerByAli配置文件加载完毕.");
        }

        /// <summary>
        /// 获取虫洞类型
        /// </summary>
        /// <returns></returns>
        public string GetAIWormholeType()
        {
            return "WmhQStringToAStringByAli";
        }

        /// <summary>
        /// 开始传送数据
        /// </summary>
        /// <param name="content">提交的问题内容</param>
        public void StartTransData(string content)
        {
            Debug.Log("通义千问提交问题");
            if (lockIn)
            {
                Debug.Log("数据虫洞入口处于锁定状态，执行完当前操作可以用Reset方法对其放开");
                return;
            }

            // An empty question returns before the lock is taken, so the wormhole stays usable.
            if (string.IsNullOrEmpty(content))
            {
                Debug.Log("转换传送的数据不能为空");
                return;
            }

            // 检查必要参数
            if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(apiKey) || string.IsNullOrEmpty(model))
            {
                Debug.Log("URL、apiKey、AI模型名称（model)中的一个或多个没有提供，以测试模式方式运行该虫洞");

                // 启用测试模式，2秒后返回预设结果
                isTestMode = true;
                // Test mode sets the flags directly and neither calls OnStartTransData nor takes
                // the lock.
                startTestTime = Time.time;

                // 标记有数据流入和流出
                haveDataIn = true;
                haveResultData = true;
                drivenByFirstDatum = false;
                drivenByLastDatum = false;

                // 预设结果：当前为测试模式
                result = "当前为测试模式，当你看到这个文本，说明你当前配置没问题，正确填入虫洞的URL、apiKey、Model便可正常输出，或者发布到SpacePlayer中进行运行";
                return;
            }

            //清空当前数据
            result = "";

            // result is cleared first so a failed request does not leave an earlier answer behind.
            OnStartTransData();
            KeyInAli requestKey = new KeyInAli(model, new string[] { content }, new string[] { "user" }, false);

            // The request object is serialized with Unity's JsonUtility.
            string jsonContent = JsonUtility.ToJson(requestKey);
            Debug.Log("jsonContent:" + jsonContent);

            // Any earlier request coroutine is stopped first, so only one request is in flight.
            if (mainCoroutine != null)
            {
                StopCoroutine(mainCoroutine);
            }
            mainCoroutine = StartCoroutine(SendPostRequestAsync(url, jsonContent, apiKey));

            // The lock is taken after the coroutine starts, so further questions are refused until
            // EndTransData resets.
            LockIn();
        }

        private IEnumerator SendPostRequestAsync(string url, string jsonContent, string apiKey)
        {
            // 1. 创建HTTP请求对象
            UnityWebRequest request = new UnityWebRequest(url, "POST");
            // 2. 设置请求头
            request.SetRequestHeader("Authorization", "Bearer " + apiKey); // 设置认证头
            request.SetRequestHeader("Accept", "application/json");         // 接受JSON响应
            request.SetRequestHeader("Content-Type", "application/json");   // 设置内容类型

            // 3. 准备请求数据并关联到请求
            byte[] bodyRaw = new System.Text.UTF8Encoding().GetBytes(jsonContent); // 转换UTF-8编码
            request.uploadHandler = new UploadHandlerRaw(bodyRaw);                 // 设置上传数据
            request.downloadHandler = new DownloadHandlerBuffer();                 // 设置下载处理器

            // 4. 发送请求并等待响应
            yield return request.SendWebRequest();

            // 5. 处理响应结果
            if (request.result == UnityWebRequest.Result.ConnectionError || request.result == UnityWebRequest.Result.ProtocolError)
            {
                // 请求失败
                Debug.LogError(request.error);
            }
            else
            {
                // 请求成功
                string resultJsonStr = request.downloadHandler.text;
                // The body is parsed only when it looks like a whole JSON object, beginning with
                // '{' and ending with '}'.
                if (!string.IsNullOrEmpty(resultJsonStr) && resultJsonStr.StartsWith('{') && resultJsonStr.EndsWith('}'))
                {
                    JSONNode resultNode = JSONNode.Parse(resultJsonStr); // 解析JSON响应
                    ParseResult(resultNode);                                 // 处理解析结果
                }
                else
                {
                    Debug.LogError("没有搜到完整的回答信息");
                }
            }

            // Runs after both success and failure, so the lock is released either way.
            EndTransData();
            request.Dispose();
        }

        //解析富文数据
        private void ParseResult(JSONNode resultNode)
        {
            Debug.Log("resultNode:" + resultNode.ToString());
            // A reply without a choices key drives nothing, but the transfer still ends.
            if (resultNode.HasKey("choices"))
            {
                JSONArray outputArray = resultNode["choices"].AsArray;
                for (int i = 0, max = outputArray.Count; i < max; i++)
                {
                    if (outputArray[i].HasKey("message") && outputArray[i]["message"].HasKey("content"))
                    {
                        // Each choice that has message.content overwrites result, so result ends
                        // with the last such choice.
                        result = outputArray[i]["message"]["content"].Value;
                        if (!string.IsNullOrEmpty(result) && !haveResultData)
                        {
                            haveResultData = true;
                        }

                        // Drives only while drivenByLastDatum is false.
                        if (!drivenByLastDatum && haveResultData && drivingEventByLastDatum != null)
                        {
                            DriveEventWithString(drivingEventByLastDatum, result, out drivenByLastDatum);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 测试模式Update检查
        /// </summary>
        protected override void Update()
        {
            // The base Update is called first; after that, the test-mode delay is checked each
            // frame.
            base.Update(); // 调用基类的 Update 方法

            // 检查是否处于测试模式
            if (isTestMode)
            {
                // 检查是否已经过了2秒
                if ((Time.time - startTestTime) >= testTimeDuration)
                {
                    // 驱动最后一个事件，输出预设结果
                    if (!drivenByLastDatum && haveResultData && drivingEventByLastDatum != null)
                    {
                        // Drives with the fixed text rather than the result field, and only while
                        // drivenByLastDatum is false.
                        DriveEventWithString(drivingEventByLastDatum, "当前为测试模式，当你看到这个文本，说明你当前配置没问题，正确填入虫洞的URL、apiKey、Model便可正常输出，或者发布到SpacePlayer中进行运行", out drivenByLastDatum);
                    }
                }
            }
        }

        public override void EndTransData()
        {
            base.EndTransData();
            // Stops the request coroutine after the base has ended the transfer, then Reset
            // follows.
            if (mainCoroutine != null)
            {
                StopCoroutine(mainCoroutine);
            }
            Reset();
        }
    }
    #endregion
}

/*
 * Submits an audio file URL to a speech-recognition web service, polls the task it creates, and
 * passes the cleaned transcript to a string UnityEvent. StartTransData checks the lock, the input
 * and the credentials. It then builds the JSON body from model, URL and language hint and starts
 * SendPostRequestAsync, which posts with async mode on and, when a task_id comes back, waits on
 * QueryTaskStatus polling once a second. A succeeded task starts ParseResult, which downloads the
 * transcription file, strips tag markers into result and drives drivingEventByLastDatum. With no
 * url or apiKey, test mode is set instead, and Update fires the event with a fixed text after two
 * seconds.
 */
using SimpleJSON;
using System;
using System.Collections;
using System.Text;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;

namespace Wormhole
{
    /// <summary>
    /// The lock, the flags such as haveResultData and drivenByLastDatum, and DriveEventWithString
    /// are inherited from WormHoleBase; SetAuthInfo and GetAIWormholeType satisfy ISetAIAuth.
    /// </summary>
    public class WmhAudioFileUrlToStringByAliSenseVoice : WormHoleBase, ISetAIAuth
    {
        [Header("语音识别语言设置")]
        [SerializeField]
        private LanguageType languageType = LanguageType.Chinese; // 默认中文

        /// <summary>
        /// JsonUtility serializes this in StartTransData, so the field names are the JSON keys:
        /// model, input.file_urls and parameters.language_hints.
        /// </summary>
        [System.Serializable]
        private class RequestData
        {
            public string model;
            public InputData input;
            public ParametersData parameters;
        }

        [System.Serializable]
        private class InputData
        {
            /// <summary>
            /// StartTransData always fills this with exactly one URL.
            /// </summary>
            public string[] file_urls;
        }

        [System.Serializable]
        private class ParametersData
        {
            /// <summary>
            /// Holds the single languageCode in effect when the request is built.
            /// </summary>
            public string[] language_hints;
        }
        [Header("数据虫洞的配置信息,从阿里云平台获取,url和apikey为必填项")]
        [SerializeField] private string url="";
        [SerializeField] private string apiKey="";
        /// <summary>
        /// May be replaced by the model key of the config JSON in SetAuthInfo.
        /// </summary>
        [SerializeField] private string model = "paraformer-v2";
        /// <summary>
        /// The code actually sent; after SetLanguage(string) it can differ from what languageType
        /// would map to.
        /// </summary>
        private string languageCode = "zh"; // 默认中文

        // 语言类型枚举 - 阿里云ASR支持的多语言
        public enum LanguageType
        {
            /// <summary>
            /// Unity stores the selected member as its underlying integer, so inserting or
            /// reordering members shifts existing inspector choices. GetLanguageCode matches by
            /// member, so a new member also needs a case there or it falls back to zh.
            /// </summary>
            [InspectorName("中文 (Chinese)")] Chinese,          // zh
            [InspectorName("英文 (English)")] English,          // en
            [InspectorName("粤语 (Cantonese)")] Cantonese,        // yue
            [InspectorName("日语 (Japanese)")] Japanese,         // ja
            [InspectorName("韩语 (Korean)")] Korean,           // ko
            [InspectorName("俄语 (Russian)")] Russian,          // ru
            [InspectorName("法语 (French)")] French,           // fr
            [InspectorName("意大利语 (Italian)")] Italian,        // it
            [InspectorName("德语 (German)")] German,           // de
            [InspectorName("西班牙语 (Spanish)")] Spanish,        // es
            [InspectorName("加泰罗尼亚语 (Catalan)")] Catalan,      // ca
            [InspectorName("印度尼西亚语 (Indonesian)")] Indonesian,   // id
            [InspectorName("泰语 (Thai)")] Thai,             // th
            [InspectorName("荷兰语 (Dutch)")] Dutch,            // nl
            [InspectorName("葡萄牙语 (Portuguese)")] Portuguese,     // pt
            [InspectorName("捷克语 (Czech)")] Czech,            // cs
            [InspectorName("波兰语 (Polish)")] Polish,           // pl
            [InspectorName("希腊语 (Greek)")] Greek,            // el
            [InspectorName("马来语 (Malay)")] Malay,            // ms
            [InspectorName("塔加洛语 (Tagalog)")] Tagalog,        // tl
            [InspectorName("保加利亚语 (Bulgarian)")] Bulgarian,    // bg
            [InspectorName("克罗地亚语 (Croatian)")] Croatian,     // hr
            [InspectorName("丹麦语 (Danish)")] Danish,           // da
            [InspectorName("土耳其语 (Turkish)")] Turkish,         // tr
            [InspectorName("越南语 (Vietnamese)")] Vietnamese,      // vi
            [InspectorName("希伯来语 (Hebrew)")] Hebrew,          // he
            [InspectorName("匈牙利语 (Hungarian)")] Hungarian,      // hu
            [InspectorName("乌克兰语 (Ukrainian)")] Ukrainian,      // uk
            [InspectorName("爪哇语 (Javanese)")] Javanese,        // jw
            [InspectorName("乌兹别克语 (Uzbek)")] Uzbek,          // uz
            [InspectorName("挪威语 (Norwegian)")] Norwegian,       // no
            [InspectorName("罗马尼亚语 (Romanian)")] Romanian,      // ro
            [InspectorName("瑞典语 (Swedish)")] Swedish,         // sv
            [InspectorName("波斯语 (Persian)")] Persian,          // fa
            [InspectorName("泰米尔语 (Tamil)")] Tamil,           // ta
            [InspectorName("阿塞拜疆语 (Azerbaijani)")] Azerbaijani,  // az
            [InspectorName("孟加拉语 (Bengali)")] Bengali,         // bn
            [InspectorName("缅甸语 (Myanmar)")] Myanmar,          // my
            [InspectorName("高棉语 (Khmer)")] Khmer,            // km
            [InspectorName("印地语 (Hindi)")] Hindi,            // hi
            [InspectorName("卡纳达语 (Kannada)")] Kannada,        // kn
            [InspectorName("老挝语 (Lao)")] Lao,              // lo
            [InspectorName("马拉雅拉姆语 (Malayalam)")] Malayalam,    // ml
            [InspectorName("马拉地语 (Marathi)")] Marathi,        // mr
            [InspectorName("蒙古语 (Mongolian)")] Mongolian,       // mn
            [InspectorName("尼泊尔语 (Nepali)")] Nepali,         // ne
            [InspectorName("旁遮普语 (Punjabi)")] Punjabi,        // pa
            [InspectorName("僧伽罗语 (Sinhala)")] Sinhala,        // si
            [InspectorName("斯瓦希里语 (Swahili)")] Swahili,       // sw
            [InspectorName("泰卢固语 (Telugu)")] Telugu,         // te
            [InspectorName("乌尔都语 (Urdu)")] Urdu,           // ur
            [InspectorName("豪萨语 (Hausa)")] Hausa,           // ha
        }

        // 获取语言代码 - 对应阿里云ASR API支持的language_hints参数
        private string GetLanguageCode()
        {
            // Every member has its own case; the default is reached only by a value outside the
            // enum, for example an out-of-range integer cast, and yields zh.
            switch (languageType)
            {
                case LanguageType.Chinese: return "zh";        // 中文
                case LanguageType.English: return "en";        // 英文
                case LanguageType.Cantonese: return "yue";      // 粤语
                case LanguageType.Japanese: return "ja";        // 日语
                case LanguageType.Korean: return "ko";         // 韩语
                case LanguageType.Russian: return "ru";        // 俄语
                case LanguageType.French: return "fr";         // 法语
                case LanguageType.Italian: return "it";        // 意大利语
                case LanguageType.German: return "de";        // 德语
                case LanguageType.Spanish: return "es";        // 西班牙语
                case LanguageType.Catalan: return "ca";        // 加泰罗尼亚语
                case LanguageType.Indonesian: return "id";     // 印度尼西亚语
                case LanguageType.Thai: return "th";           // 泰语
                case LanguageType.Dutch: return "nl";          // 荷兰语
                case LanguageType.Portuguese: return "pt";     // 葡萄牙语
                case LanguageType.Czech: return "cs";          // 捷克语
                case LanguageType.Polish: return "pl";         // 波兰语
                case LanguageType.Greek: return "el";          // 希腊语
                case LanguageType.Malay: return "ms";          // 马来语
                case LanguageType.Tagalog: return "tl";        // 塔加洛语
                case LanguageType.Bulgarian: return "bg";      // 保加利亚语
                case LanguageType.Croatian: return "hr";       // 克罗地亚语
                case LanguageType.Danish: return "da";         // 丹麦语
                case LanguageType.Turkish: return "tr";        // 土耳其语
                case LanguageType.Vietnamese: return "vi";     // 越南语
                case LanguageType.Hebrew: return "he";         // 希伯来语
                case LanguageType.Hungarian: return "hu";      // 匈牙利语
                case LanguageType.Ukrainian: return "uk";      // 乌克兰语
                case LanguageType.Javanese: return "jw";       // 爪哇语
                case LanguageType.Uzbek: return "uz";          // 乌兹别克语
                case LanguageType.Norwegian: return "no";      // 挪威语
                case LanguageType.Romanian: return "ro";       // 罗马尼亚语
                case LanguageType.Swedish: return "sv";        // 瑞典语
                case LanguageType.Persian: return "fa";        // 波斯语
                case LanguageType.Tamil: return "ta";          // 泰米尔语
                case LanguageType.Azerbaijani: return "az";    // 阿塞拜疆语
                case LanguageType.Bengali: return "bn";        // 孟加拉语
                case LanguageType.Myanmar: return "my";        // 缅甸语
                case LanguageType.Khmer: return "km";          // 高棉语
                case LanguageType.Hindi: return "hi";          // 印地语
                case LanguageType.Kannada: return "kn";        // 卡纳达语
                case LanguageType.Lao: return "lo";            // 老挝语
                case LanguageType.Malayalam: return "ml";      // 马拉雅拉姆语
                case LanguageType.Marathi: return "mr";        // 马拉地语
                case LanguageType.Mongolian: return "mn";      // 蒙古语
                case LanguageType.Nepali: return "ne";         // 尼泊尔语
                case LanguageType.Punjabi: return "pa";        // 旁遮普语
                case LanguageType.Sinhala: return "si";        // 僧伽罗语
                case LanguageType.Swahili: return "sw";        // 斯瓦希里语
                case LanguageType.Telugu: return "te";         // 泰卢固语
                case LanguageType.Urdu: return "ur";           // 乌尔都语
                case LanguageType.Hausa: return "ha";          // 豪萨语
                default: return "zh";
            }
        }

        // 设置语言（公共方法，可在运行时调用）
        public void SetLanguage(LanguageType language)
        {
            // Updates both fields so the enum and the code sent stay matched.
            languageType = language;
            languageCode = GetLanguageCode();
        }

        // 设置语言（通过语言代码）
        public void SetLanguage(string _languageCode)
        {
            // Sets only languageCode and accepts any string unchecked. languageType is left as it
            // was, so a later OnLoadConfig or SetLanguage(LanguageType) recomputes the code from
            // the enum and replaces this value.
            languageCode = _languageCode;
        }

        protected override void OnLoadConfig()
        {
            base.OnLoadConfig();
            // Recomputed from the inspector enum on every config load, before credentials are
            // read.
            languageCode = GetLanguageCode();
            TextAsset txtAsset = Resources.Load<TextAsset>("WmhAudioFileUrlToStringByAliSenseVoiceCfg");
            // A missing or empty asset keeps the inspector values of url, apiKey and model.
            if (txtAsset == null || txtAsset.text == "")
            {
                return;
            }

            SetAuthInfo(txtAsset.text);
        }
        public void SetAuthInfo(string authJsonString)
        {
            // Each of url, apiKey and model is optional; an absent key leaves the current value,
            // so JSON holding only apiKey replaces just the key.
            JSONNode authJson = JSONNode.Parse(authJsonString);
            if (authJson.HasKey("url"))
            {
                url = authJson["url"].Value;
            }
            if (authJson.HasKey("apiKey"))
            {
                apiKey = authJson["apiKey"].Value;
            }
            if (authJson.HasKey("model"))
            {
                model = authJson["model"].Value;
            }
            Debug.Log("WmhAudioFileUrlToStringByAliSenseVoice配置文件加载完成.");
        }

        public string GetAIWormholeType()
        {
            return "WmhAudioFileUrlToStringByAliSenseVoice";
        }

        /// <summary>
        /// Holds the running SendPostRequestAsync so that a new start or EndTransData can stop it.
        /// </summary>
        private Coroutine mainCoroutine;

        public void StartTransData(string audioFileUrl)
        {
            Debug.Log("通过阿里云提交音频文件URL");
            // LockIn at the end of a successful start sets this, so later calls are ignored until
            // Reset runs.
            if (lockIn)
            {
                Debug.Log("数据虫洞入口处于锁定状态，执行完当前操作可以用Reset方法对其放开");
                return;
            }

            if (string.IsNullOrEmpty(audioFileUrl))
            {
                Debug.Log("转换输入的数据不能为空");
                return;
            }

            // Test mode sets result and the flags directly, without OnStartTransData, LockIn or
            // any request. Clearing drivenByLastDatum while haveResultData is true is what lets
            // Update fire the event once the test delay has passed.
            if (String.IsNullOrEmpty(url)||String.IsNullOrEmpty(apiKey))
            {
                Debug.Log("URL或apiKey没有提供，以测试模式运行该虫洞");
                isTestMode = true;
                startTestTime = Time.time;
                haveDataIn = true;
                haveResultData = true;
                drivenByFirstDatum = false;
                drivenByLastDatum = false;
                result = "当前为测试模式，你看到这段文本说明你当前没有问题，请确保该虫洞的URL和apiKey配置正确，或者在SpacePlayer中进行配置";
                return;
            }

            // Cleared so that a failed request or a FAILED task does not leave the previous
            // transcript in result.
            result = "";
            OnStartTransData();
            var request = new RequestData();
            request.model = model;
            request.input = new InputData();
            request.input.file_urls = new string[] { audioFileUrl };
            request.parameters = new ParametersData();
            request.parameters.language_hints = new string[] { languageCode }; // 使用当前设置的语言代码
            String jsonContent = JsonUtility.ToJson(request);
            Debug.Log("jsonContent:" + jsonContent);
            // Stops a previous submit coroutine still referenced before the new one replaces the
            // handle.
            if (mainCoroutine != null)
            {
                StopCoroutine(mainCoroutine);
            }
            mainCoroutine = StartCoroutine(SendPostRequestAsync(url, jsonContent, apiKey));

            LockIn();
        }

        private IEnumerator SendPostRequestAsync(string url, string jsonContent, string apiKey)
        {
            UnityWebRequest request = new UnityWebRequest(url, "POST");
            // 设置请求头
            request.SetRequestHeader("Authorization", $"Bearer {apiKey}");
            request.SetRequestHeader("Content-Type", "application/json");
            // Asks for asynchronous processing, so the reply carries output.task_id rather than
            // text; the code below reads that id and then polls for the task.
            request.SetRequestHeader("X-DashScope-Async", "enable");

            // 设置请求体
            byte[] jsonToSend = new UTF8Encoding().GetBytes(jsonContent);
            request.uploadHandler = new UploadHandlerRaw(jsonToSend);
            request.downloadHandler = new DownloadHandlerBuffer();

            // 发送请求并等待响应
            yield return request.SendWebRequest();

            // 检查请求是否出错
            if (request.result == UnityWebRequest.Result.ConnectionError || request.result == UnityWebRequest.Result.ProtocolError)
            {
                Debug.LogError(request.error);
            }
            else
            {
                // 响应设置为自动JSON解析
                string responseText = request.downloadHandler.text;
                Debug.Log("Response: " + responseText);
                // Quick check that the body looks like a JSON object before parsing. Any other
                // body, or an object without output.task_id, skips polling and goes straight to
                // EndTransData.
                if (!String.IsNullOrEmpty(responseText) && responseText.StartsWith('{') && responseText.EndsWith('}'))
                {
                    JSONNode result = JSONNode.Parse(responseText);
                    if (result.HasKey("output"))
                    {
                        if (result["output"].HasKey("task_id"))
                        {
                            var taskId = result["output"]["task_id"].Value;
                            Debug.Log("taskId:" + taskId);
                            // Yielded, so this coroutine waits until polling stops before it calls
                            // EndTransData.
                            yield return StartCoroutine(QueryTaskStatus(taskId));
                        }
                    }
                }
            }

            // Runs on every path, errors included. EndTransData stops mainCoroutine and calls
            // Reset, which releases the lock.
            EndTransData();
            request.Dispose();
        }

        private IEnumerator QueryTaskStatus(string taskId)
        {
            // GetLeftPart(UriPartial.Authority) keeps only the scheme, host and port of url, so a
            // submit URL with any path maps to /api/v1/tasks/{taskId} on the same host. new Uri
            // throws if url is not an absolute URI.
            string queryUrl = $"{new Uri(url).GetLeftPart(UriPartial.Authority)}/api/v1/tasks/{taskId}";
            Debug.Log("queryUrl:" + queryUrl);
            bool isPending = true;

            // The loop ends only on SUCCEEDED, FAILED or a failed HTTP request. Any other status,
            // or a reply without output, waits a second and asks again.
            while (isPending)
            {
                // using disposes each GET before the wait, so only one poll request exists at a
                // time.
                using (UnityWebRequest request = new UnityWebRequest(queryUrl, "GET"))
                {
                    request.SetRequestHeader("Authorization", $"Bearer {apiKey}");
                    request.SetRequestHeader("Content-Type", "application/json");
                    request.downloadHandler = new DownloadHandlerBuffer();

                    yield return request.SendWebRequest();

                    if (request.result == UnityWebRequest.Result.Success)
                    {
                        string responseText = request.downloadHandler.text;
                        Debug.Log("responseText:" + responseText);
                        JSONNode resultData = JSONNode.Parse(responseText);

                        if (resultData.HasKey("output"))
                        {
                            string taskStatus = resultData["output"]["task_status"].Value;

                            if (taskStatus == "SUCCEEDED")
                            {
                                // Started, not yielded: polling stops at once and the transcript
                                // download runs as its own coroutine. It can therefore finish
                                // after SendPostRequestAsync has called EndTransData.
                                StartCoroutine(ParseResult(resultData["output"]["results"])); // 处理转写结果
                                isPending = false;
                            }
                            else if (taskStatus == "FAILED")
                            {
                                // FAILED ends polling without touching result, which stays the
                                // empty string set in StartTransData.
                                isPending = false;
                            }
                        }
                    }
                    else
                    {
                        Debug.LogError($"查询任务状态失败: {request.error}");
                        isPending = false;
                    }
                }

                if (isPending)
                {
                    yield return new WaitForSeconds(1f); // 每秒查询一次
                }
            }
        }

        /// <summary>
        /// Holds the cleaned transcript, or a message starting with "failed." when a step of
        /// ParseResult fails.
        /// </summary>
        protected string result = "";

        private IEnumerator ParseResult(JSONNode resultsNode)
        {
            Debug.Log("resultNode:" + resultsNode.ToString());
            // Only the first entry of results, and below only the first transcript, are used; any
            // further entries are ignored.
            JSONArray resultsArray = resultsNode.AsArray;
            if (resultsArray != null && resultsArray.Count > 0)
            {
                JSONNode firstResult = resultsArray[0];
                if (firstResult.HasKey("transcription_url"))
                {
                    string transcriptionUrl = firstResult["transcription_url"].Value;
                    Debug.Log("transcription_url:" + transcriptionUrl);
                    UnityWebRequest uwr = UnityWebRequest.Get(transcriptionUrl);
                    yield return uwr.SendWebRequest();

                    if (uwr.result == UnityWebRequest.Result.Success)
                    {
                        JSONNode transcriptionData = JSONNode.Parse(uwr.downloadHandler.text);
                        if (transcriptionData.HasKey("transcripts"))
                        {
                            JSONArray transcriptsNode = transcriptionData["transcripts"].AsArray;
                            if (transcriptsNode.Count > 0)
                            {
                                string transcriptText = transcriptsNode[0]["text"].Value;
                                Debug.Log("transcripts[0][text].Value:" + transcriptText);
                                //清理 不需要的标签
                                result = System.Text.RegularExpressions.Regex.Replace(transcriptText, @"<\|.*?\|>", "").Trim();
                                Debug.Log("result:" + result);
                                // Only non-empty text sets haveResultData; the failure messages
                                // below never set it, and the event below is not driven for them
                                // in this method.
                                if (!string.IsNullOrEmpty(result)&&!haveResultData)
                                {
                                    haveResultData = true;
                                }

                                // DriveEventWithString writes drivenByLastDatum through out, and
                                // both this guard and the one in Update check it before firing.
                                if (!drivenByLastDatum && haveResultData && drivingEventByLastDatum != null)
                                {
                                    DriveEventWithString(drivingEventByLastDatum, result, out drivenByLastDatum);
                                }
                            }
                        }
                        else
                        {
                            result = "failed.解析出错，识别结果无transcripts节点";
                        }
                    }
                    else
                    {
                        result = "failed.下载解析结果出错." + uwr.error;
                    }
                    // Disposed on both the success and the failure branch.
                    uwr.Dispose();
                }
                else
                {
                    result = "failed.解析出错，识别结果无transcription_url节点";
                }
            }
            else
            {
                result = "failed.语音识别结果无内容";
            }
        }
        [Header("【方法参数必须是String】虫洞转换输出的最后一个数据驱动的事件")]
        public UnityEvent drivingEventByLastDatum;

        private bool isTestMode;
        /// <summary>
        /// Seconds between a test-mode start and the test event.
        /// </summary>
        private float testTimeDuration = 2f;
        private float startTestTime;
        protected override void Update()
        {
            base.Update();
            if (isTestMode)
            {
                // Stays true every frame after the delay, so only the drivenByLastDatum guard, as
                // set by DriveEventWithString, keeps the event from firing again.
                if (Time.time - startTestTime >= testTimeDuration)
                {
                    if (!drivenByLastDatum && haveResultData && drivingEventByLastDatum != null)
                    {
                        DriveEventWithString(drivingEventByLastDatum, "当前为测试模式，你看到这段文本说明你当前没有问题，请确保该虫洞的URL和apiKey配置正确，或者在SpacePlayer中进行配置", out drivenByLastDatum);
                    }
                }
            }
        }

        public override void EndTransData()
        {
            base.EndTransData();
            // Stops the submit-and-poll coroutine and calls Reset. A ParseResult already started
            // is a separate coroutine and is not stopped here.
            if (mainCoroutine != null)
            {
                StopCoroutine(mainCoroutine);
            }
            Reset();
        }
    }
}

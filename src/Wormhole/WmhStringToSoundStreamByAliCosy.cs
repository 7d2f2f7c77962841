using UnityEngine;
using System.Collections;
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using UnityEngine.Events;

#if UNITY_EDITOR
using UnityEditor;
#endif

namespace Wormhole
{
    [RequireComponent(typeof(WebsocketDataPort))]
    public class WmhStringToSoundStreamByAliCosy : WormHoleBase, ISetAIAuth
    {
        #region 字段
        WebsocketDataPort dataPort;

        #region 数据通道参数
        [Header("数据虫洞请求参数,从阿里云获取,url、apikey、workspace、model为必填项")]
        [SerializeField]
        private string url = "";
        [SerializeField]
        private string apiKey = "";
        [SerializeField]
        private string workspace = "";
        [SerializeField]
        private string model = "";

        [HideInInspector]
        [SerializeField]
        private AliCosyVoice voice;

        /// <summary>
        /// 音色名（非枚举）：用于向阿里云请求时的 voice 字段，不在本地下载音频；
        /// 非空时 API 会带 voice=此字符串，阿里/中转能解析则出自定义音；
        /// 不能解析时长/cosyvoice-v3-plus 可能报 418 {"code":2,"message":"Forbidden"}（见文件/控制台鉴权）。
        /// 优先级见 <see cref="ResolveRequestVoice"/>：voiceName 有值时以阿里为准，不以选中的枚举为准。
        /// </summary>
        [Header("longxiaochun_v3、loongbella_v3、longtian_v3、longcheng_v3、longshuo_v3、longjielidou_v3、longniuniu_v3……等，可去阿里云官网查看别的")]
        [SerializeField]
        private string voiceName = "";

        [SerializeField]
        private string userAgent = "";
        [SerializeField]
        private string dataInspection = "enable";
        #endregion

        #region 其他变量
        private Dictionary<string, string> headerValueDic;

        private const int sampleRate = 22050;
        private const int channels = 1;
        private const int bitsPerSample = 16;

        private const int chunkSize = 1024 * 4;  // 音频流接收数据块大小
        private const int updatingCountPerSecond = 10;

        private string taskID = "";
        private bool isTransfering = false;
        private bool haveReceivedData = false;

        private string textBuffer = "";
        private float preSendTime = -1;

        // 线程锁
        private object bufferLock = new object();
        // buffer 用于存放接收到的音频数据
        [HideInInspector]
        private List<float> buffer = new List<float>();
        float bufferDuration = 3; // 3 秒等待时间

        [Header("用于播放文本转出来的声音")]
        public AudioSource playingAudioSource;
        AudioClip clip;

        [Header("标记该实时录制语音是否录制保存")]
        public bool voiceRecord = false;
        [HideInInspector]
        private List<byte> bytesList = new List<byte>();
        private const string dirNameForRecordingFile = "TFWormholeStringToVoice";

        [Header("【无参数要求】虫洞转换传输第一帧数据到的时候触发事件")]
        public UnityEvent drivingEventByFirstDatum;
        [Header("【方法参数必须是AudioClip】虫洞转换传输的数据自始至终都驱动的事件")]
        public UnityEvent drivingEventAllways;

        private bool isTestMode = false;

        private Coroutine coroutine;
        private Coroutine receiveBytesCoroutine;
        private Coroutine audioCoroutine;

        private bool onceTransfer = false;
        private bool interupt = false;
        private bool hasSendFinishTask = false;
        #endregion
        #endregion

        protected override void OnLoadConfig()
        {
            base.OnLoadConfig();
            TextAsset authAsset = Resources.Load<TextAsset>("WmhStringToSoundStreamByAliCosyCfg");
            if(authAsset == null || authAsset.text == "")
            {
                return;
            }
            SetAuthInfo(authAsset.text);
        }

        public void SetAuthInfo(string authJsonString)
        {
            var node = SimpleJSON.JSON.Parse(authJsonString);
            if (node.HasKey("url"))
            {
                url = node["url"].Value;
            }
            if (node.HasKey("apiKey"))
            {
                apiKey = node["apiKey"].Value;
            }
            if (node.HasKey("workspace"))
            {
                workspace = node["workspace"].Value;
            }
            if (node.HasKey("model"))
            {
                model = node["model"].Value;
            }
            if (node.HasKey("userAgent"))
            {
                userAgent = node["userAgent"].Value;
            }
            if (node.HasKey("dataInspection"))
            {
                dataInspection = node["dataInspection"].Value;
            }
            Debug.Log("WmhTextToSoundByAli配置文件加载完毕.");
        }
        public string GetAIWormholeType()
        {
            return "WmhStringToSoundByAli";
        }

        public override void Initialize()
        {
            base.Initialize();

            #region 播放器
            if (playingAudioSource == null)
            {
                playingAudioSource = this.gameObject.AddComponent<AudioSource>();
            }
            playingAudioSource.mute = false;
            #endregion

            #region 记录文件
            if (voiceRecord)
            {
                DirectoryInfo dinfo = new DirectoryInfo(Path.Combine(Application.persistentDataPath, dirNameForRecordingFile));
                if (!dinfo.Exists)
                {
                    dinfo.Create();
                }
            }
            #endregion

            if (dataPort == null)
            {
                dataPort = this.gameObject.GetComponent<WebsocketDataPort>();
            }
            if (dataPort == null)
            {
                dataPort = this.gameObject.AddComponent<WebsocketDataPort>();
            }

            headerValueDic = new Dictionary<string, string>();
            headerValueDic.Add("Authorization", "bearer " + apiKey);
            if (!string.IsNullOrEmpty(userAgent))
            {
                headerValueDic.Add("user-agent", userAgent);
            }
            if (!string.IsNullOrEmpty(workspace))
            {
                headerValueDic.Add("X-DashScope-WorkSpace", workspace);
            }
            headerValueDic.Add("X-DashScope-DataInspection", dataInspection);

            if (!string.IsNullOrEmpty(url))
            {
                dataPort.InitializePort(url, headerValueDic);
            }
        }

        #region 传入数据
        public void StartTransData(string _content)
        {
            Debug.Log("传入数据");
            if (lockIn == true && isTransfering == false)
            {
                Debug.Log("数据虫洞入口处于锁定状态，执行完当前操作可以用Reset方法对其放开");
                return;
            }

            if (string.IsNullOrEmpty(_content))
            {
                Debug.Log("转换传送的数据不能为空");
                return;
            }

            if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(apiKey) || string.IsNullOrEmpty(workspace) || string.IsNullOrEmpty(model))
            {
                Debug.Log("URL、apiKey、workspace中的一个或多个没有提供，以测试模式方式运行该虫洞");
                isTestMode = true;
                haveDataIn = true;
                haveResultData = true;
                drivenByFirstDatum = false;
                drivenByLastDatum = false;
                clip = Resources.Load<AudioClip>("WmhTestModeTips");
                interupt = false;
                hasSendFinishTask = false;
                return;
            }

            if (dataPort != null && dataPort.IsOpen == false)
            {
                if (string.IsNullOrEmpty(url) == false)
                {
                    Debug.Log("初始化数据站");
                    headerValueDic["Authorization"] = "bearer " + apiKey;
                    dataPort.InitializePort(url, headerValueDic);
                }
            }

            textBuffer += _content;

            if (isTransfering == false)
            {
                if (dataPort != null)
                {
                    dataPort.ClearTask();
                }
                if (coroutine != null)
                {
                    StopCoroutine(coroutine);
                }
                if (receiveBytesCoroutine != null)
                {
                    StopCoroutine(receiveBytesCoroutine);
                }
                if (audioCoroutine != null)
                {
                    StopCoroutine(audioCoroutine);
                }
                OnStartTransData();
                bytesList.Clear();
                playingAudioSource.Stop();
                playingAudioSource.clip = null;
                clip = null;
                Debug.Log("要转语音的文本内容：" + _content);
                taskID = "";
                buffer.Clear();
                isTransfering = true;

                preSendTime = Time.time;
                coroutine = StartCoroutine(SendRunTaskInstruction());
            }
            LockIn();
        }

        IEnumerator SendRunTaskInstruction()
        {
            // 等待WebSocket连接打开
            float timeTemp = Time.time;
            while (dataPort.IsOpen == false)
            {
                yield return 0;
                if (Time.time - timeTemp > 10)
                {
                    Debug.LogError("等待超时");
                    ResetEvent();
                    yield break;
                }
            }

            // 文本缓冲区内容处理
            float timeOfNoTextBuffer = 0;
            int maxEmptyTimes = (int)(bufferDuration * 2);
            while (isTransfering)
            {
                if (Time.time - preSendTime > bufferDuration || (haveReceivedData == false && Time.time - preSendTime > 1))
                {
                    if (textBuffer.Length > 0)
                    {
                        timeOfNoTextBuffer = 0;
                        int length = textBuffer.Length;
                        string textTemp = textBuffer;
                        string jsonString = haveReceivedData ? CreateContinueTaskInstruction(textBuffer, taskID) : CreateRunTaskInstruction(textBuffer);
                        StartCoroutine(dataPort.SendText(jsonString, (str) =>
                        {
                            if (haveReceivedData)
                            {
                                Debug.Log("文本发送成功." + textTemp + "---" + str);
                            }
                            else
                            {
                                Debug.Log("启动指令及文本发送成功." + str);
                                ReceiveResult();
                                haveReceivedData = true;
                            }
                        }, (str) =>
                        {
                            textBuffer = textTemp + textBuffer;
                            Debug.LogError("Error sending run-task instruction: " + str);
                        }));
                        textBuffer = textBuffer.Remove(0, length);
                        preSendTime = Time.time;
                    }
                    else if (interupt == false && hasSendFinishTask == false)
                    {
                        timeOfNoTextBuffer += Time.deltaTime;
                        if (timeOfNoTextBuffer > maxEmptyTimes && haveReceivedData == true)
                        {
                            string jsonString = CreateFinishTaskInstruction(taskID);
                            Debug.Log("没有新的文本需要发送了，想服务器发送文本结束指令,结束指令：" + jsonString);
                            StartCoroutine(dataPort.SendText(jsonString, (str) =>
                            {
                                Debug.Log("文本结束指令发送成功，慢慢等待音频结束." + str);
                            }, (str) =>
                            {
                                Debug.LogError("文本结束指令发送失败: " + str);
                            }));
                            hasSendFinishTask = true;
                        }
                    }
                }
                yield return 0;
            }
        }
        #endregion

        void ReceiveResult()
        {
            receiveBytesCoroutine = StartCoroutine(dataPort.ReceiveBytes((_bytes) =>
            {
                string messageString = System.Text.Encoding.UTF8.GetString(_bytes, 0, _bytes.Length);

                // 判断是否为JSON格式
                if (messageString.StartsWith("{") && messageString.EndsWith("}"))
                {
                    Debug.Log("ReceiveResult Received:  message");
                    try
                    {
                        var jsonObject = SimpleJSON.JSON.Parse(messageString);
                        if (jsonObject.HasKey("header") && jsonObject["header"].HasKey("event"))
                        {
                            switch (jsonObject["header"]["event"].Value)
                            {
                                case "task-started":
                                    Debug.Log("任务启动成功，即将开始接收音频流");
                                    break;
                                case "task-finished":
                                    Debug.Log("任务完成");
                                    if (interupt)
                                    {
                                        ResetEvent();
                                        if (voiceRecord)
                                        {
                                            SoundUtility.SaveWav(Path.Combine(Application.persistentDataPath, dirNameForRecordingFile, DateTime.Now.ToString("yyyyMMddHHmmss") + ".wav"), bytesList.ToArray(), sampleRate, channels, bitsPerSample);
                                            bytesList.Clear();
                                        }
                                    }
                                    else if (playingAudioSource != null && playingAudioSource.clip == null && buffer.Count > 0)
                                    {
                                        // 音频总长不足一秒时HandleAudioData不会开始播放，任务完成后在这里开始播放
                                        DriveEvent(drivingEventByFirstDatum, out drivenByFirstDatum);
                                        audioCoroutine = StartCoroutine(ProcessAudioStream());
                                    }
                                    break;
                                case "result-generated":
                                    ParseResult(jsonObject["payload"]);
                                    break;
                                case "task-failed":
                                    Debug.LogError("任务失败：" + messageString);
                                    if (interupt)
                                    {
                                        ResetEvent();
                                    }
                                    break;
                                default:
                                    Debug.Log("收到未知事件 " + messageString + "，暂不处理");
                                    break;
                            }
                        }
                        else
                        {
                            Debug.Log("没有header，启动失败");
                        }
                    }
                    catch (Exception e)
                    {
                        Debug.Log("e.Message:" + e.Message);
                    }
                }
                else
                {
                    HandleAudioData(_bytes);
                }
            }, (str) =>
            {
                if (interupt)
                {
                    ResetEvent();
                }
            }, true, chunkSize));
        }

        void HandleAudioData(byte[] audioData)
        {
            if (buffer == null)
            {
                buffer = new List<float>();  // 如果 buffer 为 null，进行初始化
            }
            if (audioData.Length > 0)
            {
                bytesList.AddRange(audioData);
                float[] floatArray = ConvertBytesToFloats(audioData, bitsPerSample);
                AppendData(floatArray);
            }
            // 只有通过调用 StartCoroutine 来启动协程，才能确保协程在 Unity 的主循环中正确运行。
            if (playingAudioSource != null && playingAudioSource.clip == null)
            {
                if (buffer.Count > sampleRate * channels)
                {
                    if (!drivenByFirstDatum)
                    {
                        if (drivingEventByFirstDatum != null)
                        {
                            DriveEvent(drivingEventByFirstDatum, out drivenByFirstDatum);
                        }
                    }
                    Debug.Log("StartCoroutine(ProcessAudioStream())");
                    audioCoroutine = StartCoroutine(ProcessAudioStream());
                }
            }
        }

        /// <summary>
        /// 将新数据添加到缓冲区
        /// </summary>
        public void AppendData(float[] newData)
        {
            lock (bufferLock)
            {
                foreach (float sample in newData)
                {
                    buffer.Add(sample);
                }
            }
        }

        /// <summary>
        /// AudioClip 的回调方法
        /// </summary>
        void OnAudioRead(float[] data)
        {
            lock (bufferLock)
            {
                int dataLen = Mathf.Min(data.Length, buffer.Count);
                // 初始化数据以防缓冲区不足
                for (int i = 0; i < data.Length; i++)
                {
                    data[i] = 0f;
                }
                // 将缓冲区中的数据拷贝到数据缓冲区
                for (int i = 0; i < dataLen; i++)
                {
                    data[i] = buffer[i];
                }
                // 移除已经读取的数据
                if (dataLen > 0)
                {
                    buffer.RemoveRange(0, dataLen);
                }
            }
        }

        /// <summary>
        /// 处理音频流并合并播放，保证停顿时间不超过2秒
        /// </summary>
        IEnumerator ProcessAudioStream()
        {
            // 创建音频数据流
            clip = AudioClip.Create("StreamClip", sampleRate * (int)bufferDuration * 2000, channels, sampleRate, true, OnAudioRead);

            playingAudioSource.clip = clip;
            playingAudioSource.Play();
            if (drivingEventAllways != null)
            {
                DriveEventWithAudioClip(drivingEventAllways, playingAudioSource.clip, out transferring);
            }

            // 用于检测连续停顿的计数器
            float emptyTime = 0f;
            // 持续等待直到播放完成，或者转换时长超限，就直接结束并结果处理
            while (true)
            {
                if (playingAudioSource!=null && !playingAudioSource.isPlaying)
                {
                    Debug.Log("声音播完了，或者超过单音频最长时长，结束音频播放");
                    break;
                }

                // 检查 buffer 中是否有新的数据
                if (playingAudioSource.clip == null)
                {
                    break;
                }
                else
                {
                    bool isNotNeedToWait = false;
                    lock (bufferLock)
                    {
                        isNotNeedToWait = buffer.Count > 0;
                    }
                    if (isNotNeedToWait)
                    {
                        emptyTime = 0f;
                    }
                    else
                    {
                        // buffer 中没有数据时累计空闲时间
                        emptyTime += 0.1f;  // 每次检查累计 0.1 秒
                    }
                }
                // 如果空闲时间超过 2 秒，则认为数据已经基本结束（服务器不再推新数据）
                if (emptyTime >= 2f)
                {
                    Debug.Log("持续空闲时间超过2秒，数据已经基本结束（服务器不再推新数据）");
                    break;
                }

                // 等待检查
                yield return new WaitForSeconds(0.1f);
            }

            Debug.Log("持续空闲时间超过2秒，数据已经基本结束（服务器不再推新数据），或者声音播完了，或者超过单音频最长时长，结束音频播放");
            if (voiceRecord)
            {
                SoundUtility.SaveWav(Path.Combine(Application.persistentDataPath, dirNameForRecordingFile, DateTime.Now.ToString("yyyyMMddHHmmss") + ".wav"), bytesList.ToArray(), sampleRate, channels, bitsPerSample);
                bytesList.Clear();
            }
            ResetEvent();
        }

        void ParseResult(SimpleJSON.JSONNode resultNode)
        {

        }

        protected override void Update()
        {
            base.Update();
            if (isTestMode && playingAudioSource != null && playingAudioSource.clip == null)
            {
                playingAudioSource.clip = clip;
                playingAudioSource.Play();
                if (drivingEventAllways != null)
                {
                    DriveEventWithAudioClip(drivingEventAllways, playingAudioSource.clip, out transferring);
                }
                isTestMode = false;
            }
        }

        public override void EndTransData()
        {
            // 如果本应用正在进行数据虫洞转换传输，则结束本次转换传输
            if (isTransfering)
            {
                Debug.Log("中断虫洞");
                if (playingAudioSource != null)
                {
                    playingAudioSource.Stop();
                    playingAudioSource.clip = null;
                }
                if (clip != null)
                {
                    clip = null;
                }
                isTransfering = false;
                LockIn();
                interupt = true;
                string finishTaskInstruction = CreateFinishTaskInstruction(taskID);
                StartCoroutine(dataPort.SendText(finishTaskInstruction, (str) =>
                {
                    Debug.Log("文本结束指令发送成功，等待音频结束." + str);
                }, (str) =>
                {
                    Debug.LogError("文本结束指令发送失败: " + str);
                }));
                textBuffer = "";
                buffer.Clear();
                hasSendFinishTask = true;
            }
            // 否则判断是否有暂未清除的协程或者清除所有通道
            else if (clip != null || dataPort != null)
            {
                ResetEvent();
            }
            else
            {
                base.EndTransData();
            }
        }

        public override void Reset()
        {
            ResetEvent();
        }

        private void ResetEvent()
        {
            base.EndTransData();
            base.Reset();
            if (playingAudioSource != null)
            {
                playingAudioSource.Stop();
                playingAudioSource.clip = null;
            }
            if (clip != null)
            {
                clip = null;
            }

            if (dataPort != null)
            {
                dataPort.ClearTask();
                dataPort.ClosePort();
            }
            // 如果涉及多端播放一个AudioSource，可能要用AudioSource检定
            if (coroutine != null)
            {
                StopCoroutine(coroutine);
            }
            if (receiveBytesCoroutine != null)
            {
                StopCoroutine(receiveBytesCoroutine);
            }
            if (audioCoroutine != null)
            {
                StopCoroutine(audioCoroutine);
            }
            isTransfering = false;
            buffer.Clear();
            haveReceivedData = false;
            textBuffer = "";
            taskID = "";
            interupt = false;
            hasSendFinishTask = false;
        }

        string CreateRunTaskInstruction(string text)
        {
            RunTaskInstructionForCosyTTS tasker = new RunTaskInstructionForCosyTTS(model, taskID);
            tasker.header.action = "run-task";
            string requestVoice, requestModel;
            ResolveRequestVoice(out requestVoice, out requestModel);
            tasker.payload.parameters.voice = requestVoice;
            tasker.payload.model = requestModel;
            tasker.payload.input.text = text;

            if (string.IsNullOrEmpty(taskID))
            {
                taskID = tasker.header.task_id;
            }

            string jsonString = JsonUtility.ToJson(tasker);
            Debug.Log("jsonString:" + jsonString);
            return jsonString;
        }
        void ResolveRequestVoice(out string requestVoice, out string requestModel)
        {
            if (!string.IsNullOrWhiteSpace(voiceName)){
                requestVoice = voiceName.Trim();
                requestModel = string.IsNullOrEmpty(model)
                    ? GetModelViaVoiceName(requestVoice)
                    : model;
                return;
            }
            voice = GeneralUtility.TranVoiceToV3(voice);
            requestVoice = voice.ToString();
            requestModel = string.IsNullOrEmpty(model)
                ? GeneralUtility.GetModelViaVoice(voice)
                : model;
        }

        static string GetModelViaVoiceName(string name)
        {
            if (Enum.TryParse(name, ignoreCase: true, out AliCosyVoice v) && Enum.IsDefined(typeof(AliCosyVoice), v))
            {
                return GeneralUtility.GetModelViaVoice(v);
            }
            return "cosyvoice-v3-flash";
        }
        string CreateContinueTaskInstruction(string text, string _taskID = "")
        {
            if (string.IsNullOrEmpty(_taskID))
            {
                _taskID = taskID;
            }
            ContinueTaskInstructionForCosyTTS tasker = new ContinueTaskInstructionForCosyTTS(text, _taskID);
            tasker.header.action = "continue-task";
            string jsonString = JsonUtility.ToJson(tasker);
            Debug.Log("jsonString:" + jsonString);
            return jsonString;
        }
        string CreateFinishTaskInstruction(string _taskID = "")
        {
            string instructionContent = "{\"header\":{\"action\":\"finish-task\",\"task_id\":\""+ _taskID + "\",\"streaming\":\"duplex\"},\"payload\":{\"input\":{} } }";
            Debug.Log("jsonString:" + instructionContent);
            return instructionContent;
        }
        static string CreateCommand(string action, string taskId, string streaming, object payload)
        {
            var command = new { header = new { action, task_id = taskId, streaming }, payload };
            return JsonUtility.ToJson(command);
        }

        float[] ConvertBytesToFloats(byte[] bytes, int bitsPerSample = 16)
        {
            float[] floatArray = new float[bytes.Length / (bitsPerSample / 8)];
            for (int i = 0; i < floatArray.Length; i++)
            {
                short val = (short)((bytes[i * 2] | (bytes[i * 2 + 1] << 8)) & 0xFFFF);
                floatArray[i] = val / 32767f;
            }
            return floatArray;
        }

        void OnDisable()
        {
            ResetEvent();
        }
    }

    #region 数据实体
    [Serializable]
    public class ContinueTaskInstructionForTTS
    {
        public Header header = new Header("");

        public Payload payload = new Payload();

        public ContinueTaskInstructionForTTS(string _content, string taskID = "")
        {
            header = new Header(taskID);
            payload = new Payload();
            payload.input.text = _content;
        }
        public ContinueTaskInstructionForTTS(string taskID = "")
        {
            header = new Header(taskID);
            header.action = "finish-task";
            payload = new Payload();
        }

        [Serializable]
        public class Header
        {
            public string action = "continue-task";
            public string task_id = "";

            public string streaming = "duplex";

            public Header(string _taskID = "")
            {
                if (string.IsNullOrEmpty(_taskID))
                {
                    task_id = GeneralUtility.UUIDGenerator.GenerateUUID();
                }
                else
                {
                    task_id = _taskID;
                }
            }
        }
        [Serializable]
        public class Payload
        {
            public TextInput input = new TextInput();

            [Serializable]
            public class TextInput
            {
                public string text;
            }
        }
    }

    [Serializable]
    public class RunTaskInstructionForCosyTTS
    {
        public Header header = new Header("");

        public Payload payload = new Payload();

        public RunTaskInstructionForCosyTTS(string _model = "cosyvoice-v1",string _task_id = "", string _streaming = "duplex")
        {
            header = new Header(_task_id);
            header.streaming = _streaming;
            payload = new Payload();
            payload.model = _model;
        }

        [Serializable]
        public class Header
        {
            public string action = "run-task";
            public string task_id = "";

            public string streaming = "duplex";

            public Header(string _task_id="")
            {
                if (string.IsNullOrEmpty(_task_id))
                {
                    task_id = GeneralUtility.UUIDGenerator.GenerateUUID();
                }
                else
                {
                    task_id = _task_id;
                }
            }
        }
        [Serializable]
        public class Payload
        {
            public string model = "cosyvoice-v1";
            public string task_group = "audio";
            public string task = "tts";
            public string function = "SpeechSynthesizer";

            public TextInput input = new TextInput();
            public Parameters parameters = new Parameters();

            [Serializable]
            public class TextInput
            {
                public string text;
            }

            [Serializable]
            public class Parameters
            {
                /// <summary>当前只支持 PlainText 类型</summary>
                public string text_type = "PlainText";

                public string voice = "longxiaochun";

                public string format = "wav"; // 可选：mp3、wav、pcm等

                public int sample_rate = 22050;

                public int volume = 50;
                public int rate = 1;
                public int pitch = 1;
            }
        }
    }
    [Serializable]
    public class ContinueTaskInstructionForCosyTTS
    {
        public Header header = new Header();
        public Payload payload = new Payload();

        public ContinueTaskInstructionForCosyTTS(string _content, string _taskID = "")
        {
            header = new Header();
            if (!string.IsNullOrEmpty(_taskID))
            {
                header.task_id = _taskID;
            }
            payload = new Payload();
            payload.input.text = _content;
        }

        [Serializable]
        public class Header
        {
            public string action = "continue-task";
            public string task_id = "";
            public string streaming = "duplex";
            public Header()
            {
                task_id = GeneralUtility.UUIDGenerator.GenerateUUID();
            }
        }
        [Serializable]
        public class Payload
        {
            public TextInput input = new TextInput();
            [Serializable]
            public class TextInput
            {
                public string text = "";
            }
        }
    }

    #endregion
}

/*
 * Streams microphone audio to a remote real-time speech recognition service over a WebSocket and
 * builds a transcript string from its replies. StartTransData sends a run-task instruction once
 * the socket is open. The task-started reply starts a coroutine that sends 0.1 s microphone chunks
 * as 16-bit bytes, while a receive coroutine splits incoming text into JSON objects and folds each
 * sentence into committedText and result. Silence, the length limit, an interrupt or an error
 * calls EndTransData, which sends finish-task; the task-finished reply then drives the string
 * events and Reset closes the port.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using static GeneralUtility;
using SimpleJSON;
using UnityEngine;
using UnityEngine.Events;

namespace Wormhole
{
    //阿里云“实时语音识别”服务的WmhMicrophoneToStringByAli，将此类挂在包含“[RequireComponent(typeof(WebsocketDataPort))]”标签的物体上（当前代码没有挂的话会自己添加“WebsocketDataPort”类），可打开麦克风语音输入转化为文本输出
    [RequireComponent(typeof(WebsocketDataPort))]
    public class WmhMicrophoneToStringByAli : WormHoleBase, ISetAIAuth
    {
        [Header("数据虫洞请求参数,从阿里云获取,url、apikey、workspace为必填项")][SerializeField] private string url = "";//  [接口地址]："wss://dashscope.aliyuncs.com/api-ws/v1/realtime";不能为空点
        [SerializeField] private string apiKey = "";//  [API-KEY]不能为空
        [SerializeField] private string workspace = "";//  [业务空间ID]可为空
        [SerializeField] private string userAgent = "";//  [User-Agen]可为空字符
        [SerializeField] private string dataInspection = "enable";//  [流输入内容审核状态]，enable：开启内容审核，disable（或为空）：不开启内容审核

        /// <summary>
        /// Rebuilt from scratch in every Initialize call, so the Add calls there never meet a
        /// duplicate key; StartTransData only overwrites the Authorization entry.
        /// </summary>
        private Dictionary<string, string> headerValueDic = new Dictionary<string, string>();
        /// <summary>
        /// Taken from the same GameObject or added to it in Initialize; every send, receive and
        /// close in this class goes through it.
        /// </summary>
        private WebsocketDataPort dataPort;

        //音频设置
        internal const int sampleRate = 16000;
        internal const int channels = 1;
        internal const int bitsPerSample = 16;
        internal const int chunkSize = 3200;//3200b以下

        /// <summary>
        /// Both the length of the non-looping microphone clip and the cap on one session: the
        /// streaming loop ends the transfer once more than this many seconds pass since recording
        /// started.
        /// </summary>
        internal const int audioLengthSec = 20;
        [Header("播放采集到的声音的AudioSource，为空的话会自动创建")]public AudioSource playingAudioSource;
        private string microphoneName;
        private AudioClip microphoneClip;
        /// <summary>
        /// Set to 1600 in SendStreamingAudio, which is 0.1 s of audio at 16000 Hz mono.
        /// </summary>
        private int samplesPerChunk;

        private float[] microphoneDataChunk;
        [Header("标记该实时录制语音是否录制保存，勾选的话会自动保存到“TFWormholeRealVoice”文件夹中")] public bool voiceRecord;
        
        /// <summary>
        /// Collects every chunk sent while voiceRecord is on, and is written to a WAV file and
        /// cleared when the streaming loop exits.
        /// </summary>
        private List<byte> bytesList = new List<byte>();
        private const string dirNameForRecordingFile = "TFWormholeRealVoice";
        private float startRecordTime;

        protected string result = "";
        // DashScope run-task 当前响应：多条 result-generated 共用同一 task_id，仅末条 payload.is_final 为最终结果。
        // 转写按句切断：每句自带累积结果，已落地 (sentence_end) 后需把下一个 sentence 拼接到它后面，否则会覆盖之前的句子。
        // 输出始终以 committedText + 当前 sentence 的形式呈现。
        private string committedText = "";
        private bool currentSentenceCommitted = false;
        private string pendingSocketText = "";// 所有JSON识别结果的拼接

        [Header("【方法参数必须是String】虫洞转换传输的数据自始至终都驱动的事件")]public UnityEvent drivingEventAllways;
        [Header("【方法参数必须是String】虫洞转换输出的最后一个数据驱动的事件")] public UnityEvent drivingEventByLastDatum;
        [Header("【方法参数必须是AudioClip】虫洞转换输出结束后的录制所驱动的事件")] public UnityEvent drivingAudioClipEventByEndingTransData;

        /// <summary>
        /// Time of the last chunk that was not silent; the streaming loop ends the transfer once
        /// silence has lasted longer than silenceDuration since this time.
        /// </summary>
        private float lastTimeWithSound;
        [Header("麦克风开启后，低于silenceThreshold阈值的视为沉默，阈值下持续silenceDuration秒后自动结束MicroPhone")]
        public float silenceThreshold = 0.002f;
        public float silenceDuration = 3f;

        /// <summary>
        /// Set by InterruptTransData, polled by the streaming loop, and also blocks the last-datum
        /// event in both task-finished and test mode.
        /// </summary>
        private  bool interrupted ;//当前条语音是指令的话就中断识别event的进程

        /// <summary>
        /// True when StartTransData found url, apiKey or workspace empty; Update then fakes the
        /// final event instead of any network work.
        /// </summary>
        private bool isTestMode;
        private float startTestTime;
        private float testTimeDuration = 2;//测试时间，默认持续2秒就返回该测试语音的Event

        /// <summary>
        /// Handles are kept so StartTransData can stop coroutines left over from an earlier session
        /// before starting a new one.
        /// </summary>
        private Coroutine sendStreamingAudio;
        private Coroutine sendBytesCoroutine;
        private Coroutine receiveStringCoroutine;

        public string GetResult()
        {
            return result;
        }

        protected override void OnLoadConfig()
        {
            base.OnLoadConfig();
            // Missing or empty config asset leaves the serialized field values as they are.
            var configFile = Resources.Load<TextAsset>( "WmhMicrophoneToStringByAliCfg");
            if (configFile == null || configFile.text == "")
            {
                return;
            }
            SetAuthInfo(configFile.text);
        }

        /// <summary>
        /// Only keys present in the JSON overwrite fields, so a partial config such as
        /// {"apiKey":"k"} changes apiKey and keeps the other four values. Takes effect on the port
        /// headers only at the next Initialize or StartTransData.
        /// </summary>
        public void SetAuthInfo(string authJsonString)
        {
            JSONNode rootNode = JSON.Parse(authJsonString);//遍历字典
            if (rootNode.HasKey("url"))
            {
                url = rootNode["url"].Value;
            }
            if (rootNode.HasKey("apiKey"))
            {
                apiKey = rootNode["apiKey"].Value;
            }
            if (rootNode.HasKey("workspace"))
            {
                workspace = rootNode["workspace"].Value;
            }
            if (rootNode.HasKey("userAgent"))
            {
                userAgent = rootNode["userAgent"].Value;
            }
            if (rootNode.HasKey("dataInspection"))
            {
                dataInspection = rootNode["dataInspection"].Value;
            }
            Debug.Log("WmhMicrophoneToStringByAli配置文件加载完毕.");
        }
        public string GetAIWormholeType()
        {
           return "WmhMicrophoneToStringByAli";
        }
        public override  void Initialize()
        {
            base.Initialize();
            // The recordings folder is created here only if voiceRecord is already on at
            // initialization; the save in SendStreamingAudio relies on it existing.
            if (voiceRecord)
            {
                DirectoryInfo info = new DirectoryInfo(Path.Combine(Application.persistentDataPath, dirNameForRecordingFile));
                if (!info.Exists)
                {
                    info.Create();
                }
            }

            if (dataPort == null)
            {
                dataPort = gameObject.GetComponent<WebsocketDataPort>();
            }
            if (dataPort == null)
            {
                dataPort = gameObject.AddComponent<WebsocketDataPort>();
            }

            headerValueDic = new Dictionary<string, string>();
            // Authorization and data inspection are always sent; user-agent and workspace headers
            // are added only when non-empty.
            headerValueDic.Add("Authorization", "bearer " + apiKey);
            if (!string.IsNullOrEmpty(userAgent))
                headerValueDic.Add("user-agent", userAgent);
            
            if (!string.IsNullOrEmpty(workspace))
                headerValueDic.Add("X-DashScope-WorkSpace", workspace);

            headerValueDic.Add("X-DashScope-DataInspection", dataInspection);

            // With no url the port is left uninitialized; StartTransData then goes into test mode
            // instead of using it.
            if (!string.IsNullOrEmpty(url))
            {
                dataPort.InitializePort(url, headerValueDic);
            }
        }

        public void StartTransData()
        {
            if (lockIn)
            {
                Debug.Log("数据虫洞入口处于锁定状态，执行完当前操作可以用Reset方法对其放开");
                return;
            }

            if (Microphone.devices.Length == 0)
            {
                Debug.Log("没有录音设备，不能启动WmhMicrophoneToStringByAli");
                return;
            }

            // 测试模式判断
            if (String.IsNullOrEmpty(url)|| String.IsNullOrEmpty(apiKey)||String.IsNullOrEmpty(workspace))
            {
                // Any of the three values empty switches to test mode: the result flags are set at
                // once and Update drives drivingEventByLastDatum with this fixed text after
                // testTimeDuration seconds, without touching the microphone or socket.
                Debug.Log("URL、apiKey、workspace中的一个或多个没有提供，以测试模式方式运行该虫洞");
                isTestMode = true;
                startTestTime = Time.time;
                haveDataIn = true;
                haveResultData = true;
                drivenByFirstDatum = false;
                drivenByLastDatum = false;//开启后，最先还是drivenByFirstDatum也为true，但这也没事，只要先执行外部的就可
                result = "当前为测试模式，当你看到这个文本，说明你当前配置没问题，正确填入虫洞的URL、apiKey、Model便可正常输出，或者发布到SpacePlayer中进行运行";

                return;
            }
            //非测试模式
            if (dataPort != null && (!dataPort.IsOpen)&&(!String.IsNullOrEmpty(url)))
            {
                // After a previous session Reset closes the port, so each new session reopens it
                // here with the current apiKey.
                headerValueDic["Authorization"] = "bearer " + apiKey;
                dataPort.InitializePort(url, headerValueDic);//该通信版块在URL改变的情况下会自动close后打开，所以这行是没啥用的
            }
            // Transcript state is cleared before any new reply can arrive, so text from the last
            // session never leaks into this one.
            isTestMode = false;
            result = "";
            committedText = "";
            currentSentenceCommitted = false;
            pendingSocketText = "";

            //将该类所有协程都彻底停了（从上次结果到现在已经间隔了很长时间了，上次的协程在后台容易报错）
            if (receiveStringCoroutine!=null)
            {
                StopCoroutine(receiveStringCoroutine);
            }
            if (sendBytesCoroutine != null)
            {
                StopCoroutine(sendBytesCoroutine);
            }
            if (sendStreamingAudio != null)
            {
                StopCoroutine(sendStreamingAudio);
            }

            // Drops whatever the port still has queued from a previous session before the new
            // run-task is sent.
            dataPort.ClearTask();

            //发送开始转换的那一行
            OnStartTransData();

            //发送执行语音识别的指令
            StartCoroutine(SendRunTaskInstruction());

            // Locks the entrance so a second StartTransData call is ignored until Reset releases
            // it.
            LockIn();
        }

        /// <summary>
        /// Waits for the socket, then sends run-task; receiving starts only after the send
        /// succeeds, so no reply is read before the task exists.
        /// </summary>
        IEnumerator SendRunTaskInstruction()
        {
            float timeTemp = Time.time;
            // Polls once per frame; more than 10 s without the port opening ends the session.
            while (!dataPort.IsOpen)
            {
                Debug.Log("等待WebSocket数据站打开");
                yield return 0;
                if (Time.time- timeTemp>10)
                {
                    Debug.LogError("webSocket连接等待超时，请检查网络.");
                    EndTransData();
                    yield break;//重置后退出该协程
                }
            }

            String runTaskInstruction = CreateRunTaskInstruction();
            
            // On failure the port is closed first so EndTransData sees it closed and resets
            // directly instead of sending finish-task.
            StartCoroutine(dataPort.SendText(runTaskInstruction, (str) =>
            {
                Debug.Log("启动指令发送成功." + str);
                ReceiveResult();
            }, (str) =>
            {
               Debug.LogError("启动指令发送失败. " + str);
               dataPort.ClosePort();//启动指令没有发出，先关闭连接，EndTransData便不再发送结束指令而直接重置
               EndTransData();
            }));
        }

        /// <summary>
        /// Incoming text may hold part of a JSON object or several at once, so it is appended to
        /// pendingSocketText and every complete object is taken out in order before the next
        /// message.
        /// </summary>
        void ReceiveResult()
        {
            receiveStringCoroutine = StartCoroutine(dataPort.ReceiveString((message) =>
            {
                Debug.Log("Received: " + message);
                pendingSocketText += message;
                string jsonOne;
                while (TryDequeueJsonMessage(ref pendingSocketText, out jsonOne))
                {
                    HandleServerMessage(jsonOne);
                }
            }, (error) =>
            {
                Debug.LogError("接收识别结果失败. " + error);
                EndTransData();
            },true, 2048));//此处信息好多的话，设置的值稍微大一点
        }

        /// <summary>
        /// Dispatches on header.event: task-started begins audio streaming, task-finished delivers
        /// the final text and resets, task-failed tears down, and any other event is treated as an
        /// intermediate result whose payload is parsed.
        /// </summary>
        private void HandleServerMessage(string message)
        {
            // Anything not wrapped in braces, such as a stray fragment, is silently dropped.
            if (!message.StartsWith("{") || !message.EndsWith("}"))
            {
                return;
            }

            JSONNode root = JSONNode.Parse(message);

            if (root.HasKey("header") && root["header"].HasKey("event"))
            {
                switch (root["header"]["event"].Value)
                {
                    case "task-started":
                        {
                            // A second task-started replaces, not duplicates, the streaming
                            // coroutine.
                            if (sendStreamingAudio != null) { StopCoroutine(sendStreamingAudio); }
                            sendStreamingAudio = StartCoroutine(SendStreamingAudio());
                            break;
                        }
                    case "task-finished":
                        {
                            // The always-event gets the final text on every finish; the last-datum
                            // event fires only once per session, only if some text was recognized,
                            // and not after an interrupt.
                            if (drivingEventAllways != null&&!String.IsNullOrEmpty(result))
                            {
                                Debug.Log("task-finished result："+result);
                                DriveEventWithString(drivingEventAllways, result, out transferring);
                            }
                            if (drivingEventByLastDatum != null&&!String.IsNullOrEmpty(result)&&(!drivenByLastDatum)&&haveResultData&&(!interrupted))
                            {
                                Debug.Log("drivingEventByLastDatum result：" + result);
                                DriveEventWithString(drivingEventByLastDatum, result, out drivenByLastDatum);
                                Debug.Log("drivingEventByLastDatum Done");
                            }
                            // Reset closes the port, which is how a normal session ends after
                            // EndTransData sent finish-task.
                            Reset();
                            break;
                        }
                    case "task-failed":
                        {
                            Debug.LogError("任务失败：" + message);
                            dataPort.ClosePort();//任务已失败，先关闭连接，EndTransData便不再发送结束指令而直接重置
                            EndTransData();
                            break;
                        }
                    // Covers every event other than the three above, so those messages are all
                    // read as recognition payloads.
                    default:
                        {
                            //in-progress
                            ParseResult(root["payload"]);
                            break;
                        }
                }
            }
            else
            {
                Debug.Log("没有header，启动失败");
            }
        }

        /// <summary>
        /// 高效提取并移除 buffer 开头的第一个完整 JSON（支持嵌套 / 字符串转义）。
        /// 若 buffer 开头不是 "{"，则跳到第一个 "{" 处，保证 buffer 持续从 "{" 开始。
        /// </summary>
        private static bool TryDequeueJsonMessage(ref string buffer, out string json)
        {
            // Removes the first complete JSON object from the front of buffer. Example: buffer "
            // x{"a":"}"}{"b"" skips the spaces, jumps to the first brace, ignores the brace inside
            // the quoted string, returns {"a":"}"} and leaves {"b" in buffer for the next call.
            json = null;
            if (string.IsNullOrEmpty(buffer))
            {
                return false;
            }

            int i = 0;
            for (; i < buffer.Length && char.IsWhiteSpace(buffer[i]); i++)
            {
            }

            // A whitespace-only buffer is cleared; there is nothing to keep.
            if (i >= buffer.Length)
            {
                buffer = "";
                return false;
            }

            if (buffer[i] != '{')
            {
                int found = buffer.IndexOf('{', i);
                if (found < 0)
                {
                    // Without any opening brace the buffer is left untouched and false is
                    // returned; later text is appended to it.
                    return false;
                }
                i = found;
            }

            // Depth counts braces outside strings; escaped tracks a backslash so that \" inside a
            // string does not end it.
            int depth = 0;
            bool inString = false;
            bool escaped = false;
            for (int j = i; j < buffer.Length; j++)
            {
                char c = buffer[j];
                if (inString)
                {
                    if (escaped) { escaped = false; }
                    else if (c == '\\') { escaped = true; }
                    else if (c == '"') { inString = false; }
                    continue;
                }
                if (c == '"') { inString = true; }
                else if (c == '{') { depth++; }
                else if (c == '}')
                {
                    depth--;
                    // Depth back to zero means the object that started at i is closed; nested
                    // objects only return here at the outer brace.
                    if (depth == 0)
                    {
                        json = buffer.Substring(i, j - i + 1);
                        // Everything after the object stays in buffer, so the caller's loop can
                        // take the next one.
                        buffer = buffer.Substring(j + 1);
                        return true;
                    }
                }
            }

            // An unfinished object is kept starting at its brace, dropping leading junk, so the
            // next chunk completes it.
            if (i > 0) buffer = buffer.Substring(i);
            return false;
        }

        /// <summary>
        /// Each intermediate reply carries the full text of the current sentence so far. Unfinished
        /// text gives result = committedText + sentence; the first sentence_end frame appends that
        /// sentence to committedText once. Example: committed "Hi. ", then "How" → "Hi. How", then
        /// "How are you." with sentence_end → committed and result become "Hi. How are you.".
        /// </summary>
        private void ParseResult(JSONNode resultNode)
        {
            if (resultNode != null && resultNode.HasKey("output"))
            {
                JSONNode outputNode = resultNode["output"];
                if (outputNode.HasKey("sentence"))
                {
                    JSONNode sentenceNode = outputNode["sentence"];
                    // 心跳帧不承载识别内容，直接略过，避免误覆盖 committedText。
                    if (sentenceNode.HasKey("heartbeat") && sentenceNode["heartbeat"].AsBool)
                    {
                        return;
                    }
                    if (sentenceNode.HasKey("text"))
                    {
                        string sentenceText = sentenceNode["text"].Value;
                        // A missing sentence_end key counts as false, so the frame is treated as
                        // unfinished.
                        bool sentenceEnd = sentenceNode.HasKey("sentence_end") && sentenceNode["sentence_end"].AsBool;
                        if (sentenceEnd)
                        {
                            // Further end frames for the same sentence must not append it twice;
                            // the flag is cleared by the next unfinished frame.
                            if (!currentSentenceCommitted)
                            {
                                committedText = MergeTranscript(committedText, sentenceText);
                                currentSentenceCommitted = true;
                            }
                            result = committedText;
                        }
                        else
                        {
                            currentSentenceCommitted = false;
                            result = MergeTranscript(committedText, sentenceText);
                        }
                    
                        Debug.Log("识别结果：" + result);
                    }
                    else
                    {
                        Debug.Log("结果没有text路径");
                    }
                }
                else
                {
                    Debug.Log("结果没有sentence路径");
                }
            }
            else
            {
                Debug.Log("结果没有output路径");
            }

            // Once any text has appeared haveResultData stays true for the session, even if later
            // results come back empty.
            if (!String.IsNullOrEmpty(result) && (!haveResultData))//当且仅当得到result不为空后，haveResultData不再改变
            {
                haveResultData = true;
            }
        }

        /// <summary>
        /// Runs after task-started until the microphone stops, the port closes, or one of the end
        /// conditions fires. Each pass reads 1600 samples, sends them as bytes, then waits 0.1 s,
        /// roughly keeping pace with real time.
        /// </summary>
        private IEnumerator SendStreamingAudio()
        {
            Debug.Log("Start Getting Streaming Audio");
            startRecordTime = Time.time;
            // 1600 samples × 16 bits = 3200 bytes per send, the chunkSize value.
            samplesPerChunk = 1600;
            microphoneDataChunk = new float[samplesPerChunk];

            microphoneName = Microphone.devices[0];
            // The first listed device is always used; the clip does not loop and holds
            // audioLengthSec seconds at sampleRate.
            microphoneClip = Microphone.Start(microphoneName, false, audioLengthSec, sampleRate);
            // Waits until the microphone has produced its first sample before reading from the
            // clip.
            while (Microphone.GetPosition(microphoneName) <= 0)
            {
                yield return 0;
            }
            yield return new WaitForSeconds(0.1f);

            // An AudioSource is created only when none is assigned; either way it ignores the
            // listener volume and plays the clip muted.
            if (playingAudioSource == null)
            {
                playingAudioSource = gameObject.AddComponent<AudioSource>();
                playingAudioSource.playOnAwake = false;
                playingAudioSource.ignoreListenerVolume = true;
            }
            else
            {
                playingAudioSource.ignoreListenerVolume = true;
            }

            playingAudioSource.mute = true;//将该属性设置为false时将播放采集到的声音
            playingAudioSource.clip = microphoneClip;
            playingAudioSource.Play();

            // samplesAvailable starts at the position reached when streaming begins and drops by
            // one chunk each pass; it sets the read offset for GetData.
            int micPosition = Microphone.GetPosition(microphoneName);
            int samplesAvailable = micPosition;//可读的采样总数
            lastTimeWithSound = Time.time;
            // Also stops when the port closes, e.g. after Reset or an error, so audio is never
            // sent to a closed socket.
            while (Microphone.IsRecording(microphoneName) && dataPort.IsOpen)
            {
                // 麦克风没有进入录面跳出；且要文本的WebsocketDataPort是开着的

                    microphoneClip.GetData(microphoneDataChunk, micPosition - samplesAvailable);
                    //每次读取samplesPerChunk个采样点
                    byte[] sendData = SoundUtility.ConvertFloatArrayToByteArray(microphoneDataChunk, bitsPerSample);

                    //将麦克风采集所得的声音以每16000采样音16K/s流式发送出去
                    samplesAvailable -= samplesPerChunk;

                    // Recorded bytes are exactly what is sent, so the saved file holds the same
                    // 16-bit data as the stream.
                    if (voiceRecord)
                    {
                        bytesList.AddRange(sendData);//录制所有发送的数据
                    }
                    //将data数据发送出去
                    sendBytesCoroutine = StartCoroutine(dataPort.SendBytes(sendData, (str) =>
                    {
                    }, (str) =>
                    {
                    }));

                    // Measured from startRecordTime, so a session lasts at most about
                    // audioLengthSec seconds even with constant speech.
                    if (Time.time - startRecordTime > audioLengthSec)
                    {
                        EndTransData();
                        break;
                    }

                    // The flag is cleared after ending so the next session starts uninterrupted.
                    if (interrupted)
                    {
                        Debug.Log("当前语音是指令，已自动中断识别文本的进程");//目前的阿里服务上说中断是说白说了，不会收到result，我就直接停止发送语音就行啦
                        EndTransData();
                        interrupted = false;//中断完后将interrupted重置为原来的状态
                        break;//直接停止麦克风监听
                    }

                    // Example: with silenceDuration 3 and the last loud chunk at t = 10 s, the
                    // first silent chunk read after t = 13 s ends the session.
                    if (SoundUtility.IsSilent(microphoneDataChunk, silenceThreshold))
                    {
                        if (Time.time- lastTimeWithSound > silenceDuration)
                        {
                            Debug.Log("说话结束");
                            EndTransData();
                            break;
                        }
                    }
                    else// 检测到声音时
                    {
                        lastTimeWithSound = Time.time;
                    }
                    
                    yield return new WaitForSeconds(0.1f);
                
            }

            // Saving runs on every loop exit, named by local time to the second.
            if (voiceRecord)
            {
                SoundUtility.SaveWav(Path.Combine(Application.persistentDataPath, dirNameForRecordingFile, DateTime.Now.ToString("yyyyMMddHHmmss") + ".wav"), bytesList.ToArray(), sampleRate, channels, bitsPerSample);
                bytesList.Clear();
            }
        }

        protected override void Update()
        {
            base.Update();
            //测试模式保留，该测试模式下会自动触发驱动结果文件事件
            if (isTestMode)
            {
                if (Time.time - startTestTime >= testTimeDuration)
                {
                    if ((!drivenByLastDatum) && haveResultData && drivingEventByLastDatum != null && (!interrupted))
                    {
                        DriveEventWithString(drivingEventByLastDatum, result, out drivenByLastDatum);
                    }
                }
            }

        }

        /// <summary>
        /// Drives the always-event with the current partial text whenever the base update calls
        /// this; the event's outcome is written into transferring.
        /// </summary>
        protected override void OnUpdateDrivingEvent()
        {
            if (!string.IsNullOrEmpty(result))
            {
                DriveEventWithString(drivingEventAllways, result, out transferring);
            }
        }
        //发送该Event，同时Reset该虫洞入口
        //判断驱动方法是否为空和是否已经驱动了方法只在DriveEvent（）中进行，ThrowDataToNextWormhole()只负责拿到参数并传给虫洞数据站的数据console口或是调用方法
        public override void EndTransData()
        {
            // If anyone listens for audio, a clip sized to the samples recorded so far is copied
            // out of the microphone clip and passed on before the microphone stops.
            base.EndTransData();
            if (drivingAudioClipEventByEndingTransData != null)
            {
                int currentPosition = Microphone.GetPosition(microphoneName);
                if (currentPosition > 0)
                {
                    // 创建与录制长度匹配的临时AudioClip
                    float[] tempSamples = new float[currentPosition];
                    microphoneClip.GetData(tempSamples, 0);
                    // Example: stopping after 3 s at 16000 Hz gives currentPosition 48000, so a
                    // 48000-sample clip with the source clip's channels and frequency.
                    AudioClip recordedClip = AudioClip.Create("TempRecording", currentPosition, microphoneClip.channels, microphoneClip.frequency, false);
                    recordedClip.SetData(tempSamples, 0);
                    bool justDrivingOrNot = false;
                    DriveEventWithAudioClip(drivingAudioClipEventByEndingTransData, recordedClip, out justDrivingOrNot);
                    if (justDrivingOrNot)
                    {
                        Debug.Log("音频事件已驱动");
                    }
                   
                }
            }

            Microphone.End(microphoneName);//这行不能放在前面

            // With the socket open, finish-task is sent and Reset waits for the task-finished
            // reply; with it closed, e.g. after a failure, Reset runs at once.
            if (dataPort.IsOpen)
            {
                //发送结束转换的那一行
                String finishTaskInstruction = CreateFinishTaskInstruction();
                StartCoroutine(dataPort.SendText(finishTaskInstruction, (str) =>
                {
                    Debug.Log("终止指令发送成功." + str);
                }, (str) =>
                {
                    Debug.LogError("终止指令发送失败." + str);
                }));
            }
            else
            {
                Debug.Log("直接重置");
                Reset();
            }
        }

        public override void Reset()
        {
            base.Reset();
            // Besides the base reset, clears the transcript state and closes the port, so the next
            // StartTransData reopens it.
            committedText = "";
            currentSentenceCommitted = false;
            pendingSocketText = "";
            if (dataPort != null)
            {
                dataPort.ClearTask();
                dataPort.ClosePort();
            }
        }

        /// <summary>
        /// 按句拼接转写：committed 已落地句子 + 当前句（sentence）。三种边界：
        /// <list type="bullet">
        ///   <item>沉默「」+ 只有部分词 → 只返回当前句；</item>
        ///   <item>「已落地的句子」+ 当前沉默 → 只返回已落地；</item>
        ///   <item>「已落地的句子1」+「已落地的句子2」+「正在输出的句子3」→ 依次拼接。</item>
        /// </list>
        /// </summary>
        /// <param name="committed">已落地累积 committedText。</param>
        /// <param name="sentence">当前正在输出（或已经落地）的句子。</param>
        private static string MergeTranscript(string committed, string sentence)
        {
            // Either side empty returns the other side alone, so no separator is ever added;
            // otherwise the two are joined directly, e.g. "Hi. " + "How" → "Hi. How".
            if (string.IsNullOrEmpty(committed))
            {
                return sentence ?? "";
            }

            if (string.IsNullOrEmpty(sentence))
            {
                return committed;
            }

            return committed + sentence;
        }

        // 由语音转文本的回复指令，可调用此事件，停止麦克风监听

        public void InterruptTransData()
        {
            // Only sets a flag; the streaming loop notices it within one 0.1 s pass and ends the
            // session.
            interrupted = true;
        }

        #region 发送给阿里端的指令
        /// <summary>
        /// Written when run-task is built and read by CreateFinishTaskInstruction, so both
        /// instructions of a session share one ID.
        /// </summary>
        private string taskId = "";//run-task的任务ID，finish-task须用同一个ID
        private string CreateRunTaskInstruction()
        {
            RunTaskInstruction instruction = new RunTaskInstruction() { header = new RunTaskInstruction.Header(), payload = new RunTaskInstruction.Payload() };
            // The Header constructor already generated a fresh ID; it is kept so finish-task can
            // reuse it.
            taskId = instruction.header.task_id;
            return JsonUtility.ToJson(instruction);
        }

        private string CreateFinishTaskInstruction()
        {
            // The object initializer runs after the Header constructor, so the ID generated there
            // is replaced by the run-task ID.
            return JsonUtility.ToJson(new FinishTaskInstruction() { header = new FinishTaskInstruction.Header() { task_id = taskId }, payload = new FinishTaskInstruction.Payload() });
        }
        #endregion

        void OnDisable()
        {
            // Stops a microphone still recording when the component is disabled mid-session.
            if (Microphone.IsRecording(microphoneName))
            {
                Microphone.End(microphoneName);
            }
        }
    }

    //发送运行任务
    [Serializable]
    public class RunTaskInstruction
    {
        public Header header = new Header();
        public Payload payload = new Payload();

        public RunTaskInstruction(string _model = "paraformer-realtime-v2")
        {
            // The model string goes into payload.model; an object initializer that assigns a new
            // Payload afterward replaces it with that Payload's default.
            payload.model = _model;
        }

        [Serializable]
        public class Header
        {
            public string action = "run-task";
            public string task_id  = "2bf83b9a-baeb-4fda-8d9a-xxxxxxxxxxxx";
            public string streaming = "duplex";

            public Header()
            {
                // Each new header gets a generated ID, replacing the field's initial value.
                task_id = UUIDGenerator.GenerateUUID();
            }
        }

        [Serializable]
        public class Payload
        {
            public string task_group = "audio";
            public string task = "asr";
            public string function = "recognition";
            public string model = "paraformer-realtime-v2";
            public Parameters parameters = new Parameters();
            public Resources resources = new Resources();
            public EmptyObj input = new EmptyObj();

            [Serializable]
            public class Parameters
            {
                /// <summary>
                /// Left at the int default of 0 unless set.
                /// </summary>
                public int vocabulary_id;
                public string format = "pcm";
                public  int sample_rate = 16000;
                public bool disfluency_removal_enabled = true;
                public string[] language_hints = { "zh", "en" };
            }

            [Serializable]
            public class Resources
            {
                public string resource_id ="";
                public string resource_type ="asr_phrase";
            }

            [Serializable]
            public class EmptyObj
            {

            }
        }
    }

    //发送结束任务指令
    [Serializable]
    public class FinishTaskInstruction
    {
        public Header header = new Header();
        public Payload payload = new Payload();


        [Serializable]
        public class Header
        {
            public string action ="finish-task";
            public string task_id ="2bf83b9a-baeb-4fda-8d9a-xxxxxxxxxxxx";
            public string streaming = "duplex";

            public Header()
            {
                // The ID generated here is overwritten when CreateFinishTaskInstruction supplies
                // the run-task ID.
                task_id = UUIDGenerator.GenerateUUID();
            }
        }

        [Serializable]
        public class Payload
        {
            public EmptyObj input =new EmptyObj();


            [Serializable]
            public class EmptyObj
            {

            }
        }
    }
}

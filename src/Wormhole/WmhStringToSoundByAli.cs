/*
 * Turns text into streamed speech. StartTransData checks the input, reopens the websocket data
 * port if needed, and starts a coroutine that waits up to ten seconds for the port to open before
 * sending a JSON run-task instruction built from the serialized fields. ReceiveResult then reads
 * frames: frames shaped like JSON are handled as control events, and every other frame is treated
 * as raw 16-bit little-endian PCM added to shared byte and float lists. The first audio frame
 * starts ProcessAudioStream, which writes queued samples into one preallocated AudioClip while it
 * plays and optionally saves a WAV at the end. EndTransData, Reset and OnDisable all lead into
 * ResetEvent, which stops playback, closes the port and stops the tracked coroutines.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using SimpleJSON;
using UnityEngine;
using UnityEngine.Events;

namespace Wormhole
{
    /// <summary>
    /// A WebsocketDataPort is added to the same GameObject by Unity. Initialize still looks one up,
    /// and adds one if the lookup fails.
    /// </summary>
    [RequireComponent(typeof(WebsocketDataPort))]
    public class WmhStringToSoundByAli : WormHoleBase, ISetAIAuth
    {
        /// <summary>
        /// Resolved in Initialize. StartTransData calls ClearTask on it, so Initialize must have
        /// run before the first request.
        /// </summary>
        private WebsocketDataPort dataPort;

        /// <summary>
        /// 音频信息
        /// </summary>
        [SerializeField]
        private AliCosyVoice voice;

        /// <summary>
        /// SetAuthInfo can overwrite these values. If url, apiKey, workspace or model is empty,
        /// StartTransData runs in test mode instead of contacting the service.
        /// </summary>
        [Header("数据虫洞请求参数,从阿里云获取,url、apikey、workspace、model为必填项")]
        [SerializeField] private string url = "";
        [SerializeField] private string apiKey = "";
        [SerializeField] private string workspace = "";
        [SerializeField] private string model = "";
        [SerializeField] private string userAgent = "";
        /// <summary>
        /// Initialize always adds this header, even when the value is empty, unlike userAgent and
        /// workspace.
        /// </summary>
        [SerializeField] private string dataInspection = "enable";

        /// <summary>
        /// Built in Initialize. StartTransData only refreshes the Authorization entry before it
        /// reinitialises the port, so userAgent, workspace or dataInspection changes made after
        /// Initialize are not sent on that path.
        /// </summary>
        private Dictionary<string, string> headerValueDic;

        /// <summary>
        /// The request's sample_rate is taken from this same constant. The received PCM is written
        /// into a clip created at this rate, so the two must stay equal.
        /// </summary>
        const int sampleRate = 22050;
        const int channels = 1;
        const int bitsPerSample = 16; // 16-bit PCM
        const int chunkSize = 4096;// 每次读取的块大小
        /// <summary>
        /// ProcessAudioStream measures silence in tenths of a second with this value. It stops once
        /// ten tenths pass, which is about one second without new samples.
        /// </summary>
        const int updatingCountPerSecond = 10;//每秒更新多少次
        /// <summary>
        /// Reset on each request to half the text length in seconds, with a minimum of 1. For
        /// example, 30 characters give 15 s, so the clip holds 22050 * 15 = 330750 samples.
        /// </summary>
        private int audioLengthSec = 500;//时长

        bool taskstarted;
        [Header("用于播放文本转出来的声音")]
        public AudioSource playingAudioSource;

        // 音源clip以及文件的自动保存，Editor下手动执行关闭播放后音频文件才会输出
        AudioClip clip;
        /// <summary>
        /// When true, Initialize creates the recording folder under persistentDataPath.
        /// ProcessAudioStream then saves that request's raw bytes there as a timestamped WAV when
        /// the stream ends.
        /// </summary>
        [Header("标记该实时录制语音是否录制保存")]
        public bool voiceRecord = false;
        const string dirNameForRecordingFile = "TFWormholeRealVoice";

        //接收的数据
        List<byte> bytesList = new List<byte>();
        /// <summary>
        /// Works as a FIFO: HandleAudioData appends decoded samples and ProcessAudioStream removes
        /// them from the front. bytesList keeps every raw byte of the current request for the
        /// optional WAV.
        /// </summary>
        List<float> floatSampleList = new List<float>();

        [Header("虫洞转换传输第一帧数据到的时候触发事件")]
        public UnityEvent drivingEventByFirstDatum;

        /// <summary>
        /// Invoked with the clip through DriveEventWithAudioClip. Its out value sets transferring,
        /// which keeps the streaming loop alive.
        /// </summary>
        [Header("【方法参数必须是AudioClip】虫洞转换传输的数据自始至终都驱动的事件")]
        public UnityEvent drivingEventAllways;

        /// <summary>
        /// Set by StartTransData when credentials are missing. Update consumes it once and plays
        /// the clip loaded there.
        /// </summary>
        private bool isTestMode = false;
        private float startTestTime = 0;
        private float testTimeDuration = 2;

        /// <summary>
        /// These handles let a new request or ResetEvent stop the sender, receiver and player
        /// coroutines of the previous request.
        /// </summary>
        Coroutine coroutine;
        Coroutine receiveBytesCoroutine;
        Coroutine audioCoroutine;

        /// <summary>
        /// Loads a TextAsset from Resources. A missing or empty asset leaves the inspector values
        /// as they are; otherwise SetAuthInfo lays the JSON over them.
        /// </summary>
        protected override void OnLoadConfig()
        {
            base.OnLoadConfig();
            TextAsset textAsset = Resources.Load<TextAsset>("WmhTextToSoundByAliCfg");
            if(textAsset == null || textAsset.text == "")
            {
                return;
            }
            SetAuthInfo(textAsset.text);
        }

        /// <summary>
        /// Only keys present in the JSON replace fields; absent keys keep their current values. For
        /// example, {"apiKey":"k"} changes apiKey alone. Headers are built in Initialize, so
        /// calling this later reaches the headers only through the Authorization refresh in
        /// StartTransData or the next Initialize.
        /// </summary>
        public void SetAuthInfo(string authJsonString)
        {
            JSONNode jsonNode = JSONNode.Parse(authJsonString);
            if (jsonNode.HasKey("url"))
            {
                this.url = jsonNode["url"].Value;
            }
            if (jsonNode.HasKey("apiKey"))
            {
                this.apiKey = jsonNode["apiKey"].Value;
            }
            if (jsonNode.HasKey("workspace"))
            {
                this.workspace = jsonNode["workspace"].Value;
            }
            if (jsonNode.HasKey("model"))
            {
                this.model = jsonNode["model"].Value;
            }
            if (jsonNode.HasKey("userAgent"))
            {
                this.userAgent = jsonNode["userAgent"].Value;
            }
            if (jsonNode.HasKey("dataInspection"))
            {
                this.dataInspection = jsonNode["dataInspection"].Value;
            }
            UnityEngine.Debug.Log("WmhTextToSoundByAli配置文件加载完毕.");
        }

        public string GetAIWormholeType()
        {
            return typeof(WmhStringToSoundByAli).Name;
        }

        /// <summary>
        /// The AudioSource and data port are ensured before the headers are built. The port is
        /// initialised only when url is non-empty; otherwise StartTransData later falls back to
        /// test mode, because url is required there.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();
            if (!playingAudioSource)
            {
                playingAudioSource = gameObject.AddComponent<AudioSource>();
            }
            playingAudioSource.mute = false;
            if (voiceRecord)
            {
                DirectoryInfo dir = new DirectoryInfo(Path.Combine(Application.persistentDataPath, dirNameForRecordingFile));
                if (!dir.Exists)
                {
                    dir.Create();
                }
            }
            if (!dataPort)
            {
                dataPort = gameObject.GetComponent<WebsocketDataPort>();
            }
            if (!dataPort)
            {
                dataPort = gameObject.AddComponent<WebsocketDataPort>();
            }
            headerValueDic = new Dictionary<string, string>();
            // The value is the text "bearer " followed by apiKey.
            headerValueDic.Add("Authorization", "bearer " + this.apiKey);
            if (!string.IsNullOrEmpty(this.userAgent))
            {
                headerValueDic.Add("user-agent", this.userAgent);
            }
            if (!string.IsNullOrEmpty(this.workspace))
            {
                headerValueDic.Add("X-DashScope-WorkSpace", this.workspace);
            }
            headerValueDic.Add("X-DashScope-DataInspection", this.dataInspection);
            if (!string.IsNullOrEmpty(this.url))
            {
                dataPort.InitializePort(this.url, headerValueDic);
            }
        }

        /// <summary>
        /// Rejects the call while the entrance is locked or the text is empty. Otherwise it stops
        /// earlier coroutines and clears the buffers before starting, so leftover samples from a
        /// previous request never reach the new clip. LockIn at the end blocks further calls.
        /// </summary>
        public void StartTransData(string _content)
        {
            if (lockIn)
            {
                Debug.Log("数据虫洞入口处于锁定状态，执行完当前操作可以用Reset方法对其放开");
                return;
            }
            if (string.IsNullOrEmpty(_content))
            {
                Debug.Log("转换传送的数据不能为空");
                return;
            }
            // Test mode sets the flags and loads a bundled clip, then returns without locking.
            // Update plays that clip on a later frame.
            if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(apiKey) || string.IsNullOrEmpty(workspace) || string.IsNullOrEmpty(model))
            {
                Debug.Log("URL、apiKey、workspace中的一个或多个没有提供，以测试模式方式运行该虫洞");
                isTestMode = true;
                startTestTime = Time.time;
                haveDataIn = true;
                haveResultData = true;
                drivenByFirstDatum = false;
                drivenByLastDatum = false;
                clip = Resources.Load<AudioClip>("WmhTestModeTips");
                return;
            }
            // The port is reopened only when it is closed, and the Authorization header is
            // refreshed from the current apiKey first.
            if (dataPort != null && !dataPort.IsOpen && !string.IsNullOrEmpty(url))
            {
                Debug.Log("初始化数据站");
                headerValueDic["Authorization"] = "bearer " + apiKey;
                dataPort.InitializePort(url, headerValueDic);
            }
            dataPort.ClearTask();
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
            // Integer division: 9 characters give 4 seconds, and 1 character gives 0, which Max
            // raises to 1.
            audioLengthSec = Mathf.Max(1, _content.Length / 2);
            bytesList.Clear();
            floatSampleList.Clear();
            playingAudioSource.Stop();
            // Clearing the source's clip lets HandleAudioData treat the next audio frame as the
            // first one of this request.
            playingAudioSource.clip = null;
            clip = null;
            Debug.Log("转语音的文本内容：" + _content);
            coroutine = StartCoroutine(SendRunTaskInstruction(_content));
            LockIn();//锁定
        }
        /// <summary>
        /// Polls once per frame until the port is open, and ends the transfer once more than 10
        /// seconds of Time.time have passed. A successful send starts the receiver in its callback;
        /// a failed send ends the transfer.
        /// </summary>
        private IEnumerator SendRunTaskInstruction(string text)
        {
            //这里不让用户去进行初始化连接动作，直接给用户初始化好连接，减少用户操作难度，当然初始化重复会自行过滤
            float timeTemp = Time.time;
            while (!dataPort.IsOpen)
            {
                yield return 0;
                if (Time.time - timeTemp > 10)
                {
                    Debug.LogError("等待超时");
                    EndTransData();
                    yield break;
                }
            }
            string runTaskInstruction = CreateRunTaskInstruction(text);
            StartCoroutine(dataPort.SendText(
                runTaskInstruction
                , (str) =>
                {
                    Debug.Log("启动指令发送成功." + str);
                    ReceiveResult();
                }
                , (str) =>
                {
                    Debug.LogError("Error sending run-task instruction: " + str);
                    EndTransData();
                }));
        }

        /// <summary>
        /// Every frame is decoded as UTF-8 only to test whether it starts with '{' and ends with
        /// '}'. Such frames are parsed as events and never reach the audio path; all other frames
        /// are PCM. The close callback ends the transfer only if no clip exists yet. After audio
        /// has started, the silence timeout in ProcessAudioStream ends it instead.
        /// </summary>
        private void ReceiveResult()
        {
            Debug.Log("StartCoroutine(dataPort.ReceiveBytes");
            receiveBytesCoroutine = StartCoroutine(dataPort.ReceiveBytes(
                  (_bytes) =>
                  {
                      string rawResult = System.Text.Encoding.UTF8.GetString(_bytes, 0, _bytes.Length);
                      if ((rawResult.StartsWith("{") && rawResult.EndsWith("}")) == true)//判断文本格式是否为json
                      {
                          //非语音信息
                          Debug.Log("Received: " + rawResult);
                          JSONNode json = JSONNode.Parse(rawResult);
                          // Check if the event is "task-started"
                          if (json.HasKey("header") && json["header"].HasKey("event"))
                          {
                              // task-finished does nothing, so buffered samples keep playing to
                              // the end. Any event other than the three named ones ends the
                              // transfer.
                              switch (json["header"]["event"].Value)
                              {
                                  case "task-started":
                                      Debug.Log("任务启动成功，即将开始接收音频流");
                                      taskstarted = true;
                                      break;
                                  case "task-finished":
                                      break;
                                  case "result-generated":
                                      ParseResult(json["payload"]);
                                      break;
                                  default:
                                      Debug.Log("task-failed事件：任务失败");
                                      EndTransData();
                                      break;
                              }
                          }
                          else
                          {
                              Debug.Log("没有header，启动失败");
                          }
                          return;
                      }
                      HandleAudioData(_bytes);
                      return;
                  }
                  , (str) =>
                  {
                      if (clip == null)//连接在音频到来之前就断开了，结束本次传输
                      {
                          EndTransData();
                      }
                  }
                  , true, chunkSize));
        }
        /// <summary>
        /// Each frame is decoded at once, so the player only ever reads floats. A frame with an odd
        /// byte count loses its last byte in the float list, while bytesList keeps it.
        /// StartCoroutine runs ProcessAudioStream up to its first yield at once, so the clip is
        /// assigned before the next frame, and only the first frame fires the first-datum event and
        /// starts the player.
        /// </summary>
        private void HandleAudioData(byte[] audioData)
        {
            bytesList.AddRange(audioData);
            floatSampleList.AddRange(ConvertBytesToFloats(audioData, bitsPerSample/*需要指定每个采样点的比特数*/));
            if (playingAudioSource && playingAudioSource.clip == null)
            {
                if (!drivenByFirstDatum && drivingEventByFirstDatum != null)
                {
                    DriveEvent(drivingEventByFirstDatum, out drivenByFirstDatum);
                }
                audioCoroutine = StartCoroutine(ProcessAudioStream());
            }
        }
        /// <summary>
        /// Creates the clip, starts it playing, then on each frame writes up to 2205 samples at
        /// sampleOffset. That is a tenth of a second at 22050 Hz. The offset then advances by the
        /// samples that should have played since the last write. For example, 0.05 s gives
        /// RoundToInt(0.05 * 22050) = 1103: the offset grows by 1103, 1103 samples leave the queue,
        /// and the rest of the 2205 written are overwritten by the next write.
        /// </summary>
        private IEnumerator ProcessAudioStream()
        {
            int floatSampleListIsZero = 0;
            float preTime = Time.time;
            int currentSize = 0;
            int sampleOffset = 0;
            clip = AudioClip.Create("ResultClip", sampleRate * audioLengthSec, channels, sampleRate, false);
            playingAudioSource.clip = clip;
            yield return new WaitForSeconds(0);
            Debug.Log("floatSampleList.Count:" + floatSampleList.Count);
            if (drivingEventAllways != null)
            {
                // transferring comes from this event call. If it is false, the loop below never
                // runs and the transfer ends at once.
                DriveEventWithAudioClip(drivingEventAllways, clip, out transferring);
            }
            playingAudioSource.Play();
            //强制的双重保底，保证当超过一秒检测块的时候数据按保底状态停止（数据不变，时间在走）,可能最后一个检测段编码出现了断点
            while (transferring && floatSampleListIsZero < updatingCountPerSecond)
            {
                if (floatSampleList.Count > 0)
                {
                    clip.SetData(floatSampleList.GetRange(0, Mathf.Min(2205, floatSampleList.Count)).ToArray(), sampleOffset);
                    // The step follows elapsed real time, not the number of samples written, so
                    // the write position tracks what the source has already played.
                    currentSize = Mathf.RoundToInt((Time.time - preTime) * sampleRate);//看起来有一小段时间间隔上的误差，可能是休眠设置的原因
                    sampleOffset += currentSize;//每个clip开始位置向后挪，偏移不正确的话每段衔接位置有些许杂音
                    floatSampleList.RemoveRange(0, Mathf.Min(currentSize, floatSampleList.Count));
                    preTime = Time.time;
                    floatSampleListIsZero = 0;
                }
                else
                {
                    floatSampleListIsZero = Mathf.FloorToInt((Time.time - preTime) * updatingCountPerSecond);//没有数据的时长，以十分之一秒计
                }
                yield return new WaitForSeconds(0);
            }
            if (voiceRecord)
            {
                // Saves every raw byte of this request, using the same rate, channel and bit
                // constants that decoded the floats.
                SoundUtility.SaveWav(Path.Combine(Application.persistentDataPath, dirNameForRecordingFile, DateTime.Now.ToString("yyyyMMddHHmmss") + ".wav"), bytesList.ToArray(), sampleRate, channels, bitsPerSample);
                bytesList.Clear();
            }

            Debug.Log("音频结束，重置虫洞");
            EndTransData();
        }
        private void ParseResult(JSONNode resultNode)
        {
        }

        /// <summary>
        /// In test mode, the first frame on which the source has no clip plays the clip loaded by
        /// StartTransData and fires the always event with it. Clearing the flag makes this happen
        /// once per request.
        /// </summary>
        protected override void Update()
        {
            base.Update();
            if (isTestMode && playingAudioSource != null && playingAudioSource.clip == null)
            {
                playingAudioSource.clip = clip;
                playingAudioSource.Play();
                if (drivingEventAllways != null)
                {
                    DriveEventWithAudioClip(drivingEventAllways, clip, out transferring);
                }
                isTestMode = false;
            }
        }

        /// <summary>
        /// Finishing goes through Reset, so every end path also stops audio, closes the port and
        /// stops the tracked coroutines.
        /// </summary>
        public override void EndTransData()
        {
            base.EndTransData();
            Reset();
        }

        public override void Reset()
        {
            base.Reset();
            ResetEvent();
        }

        /// <summary>
        /// Also runs from OnDisable. Each stored handle is stopped and set to null, so the null
        /// checks in StartTransData skip coroutines that are already gone.
        /// </summary>
        private void ResetEvent()
        {
            if (playingAudioSource != null)
            {
                playingAudioSource.Stop();
                playingAudioSource.clip = null;
            }
            clip = null;
            if (dataPort != null)
            {
                dataPort.ClosePort();
                dataPort.ClearTask();
            }
            if (coroutine != null)
            {
                StopCoroutine(coroutine);
                coroutine = null;
            }
            if (receiveBytesCoroutine != null)
            {
                StopCoroutine(receiveBytesCoroutine);
                receiveBytesCoroutine = null;
            }
            if (audioCoroutine != null)
            {
                StopCoroutine(audioCoroutine);
                audioCoroutine = null;
            }
        }

        /// <summary>
        /// The constructor receives the model field, but the payload model is then replaced by the
        /// one derived from voice, so the model sent follows voice. JsonUtility writes the public
        /// fields of the nested Serializable classes.
        /// </summary>
        private string CreateRunTaskInstruction(string text)
        {
            RunTaskInstructionForTTS runTaskInstruction = new RunTaskInstructionForTTS(model);
            runTaskInstruction.payload.input.text = text;
            runTaskInstruction.payload.parameters.sample_rate = sampleRate;
            runTaskInstruction.payload.parameters.voice = voice.ToString();
            runTaskInstruction.payload.model = GeneralUtility.GetModelViaVoice(this.voice);
            string jsonString = JsonUtility.ToJson(runTaskInstruction);
            Debug.Log("jsonString:" + jsonString);
            return jsonString;
        }
        //PCM to WAV
        private byte[] ConvertFloatArrayToByteArray(float[] audioData, int bitsPerSample)
        {
            byte[] byteArray = new byte[audioData.Length * (bitsPerSample / 8)];
            int byteIndex = 0;
            for (int i = 0; i < audioData.Length; i++)
            {
                short val = (short)(audioData[i] * 32767f); // Convert float to 16-bit integer
                byteArray[byteIndex] = (byte)(val & 0xFF); // Low byte
                byteArray[byteIndex + 1] = (byte)((val >> 8) & 0xFF); // High byte
                byteIndex += 2;
            }
            return byteArray;
        }
        // Function to convert byte[] to float[]
        private float[] ConvertBytesToFloats(byte[] bytes, int bitsPerSample = 16)
        {
            // 计算字节数组中样本的数量
            int samplesCount = bytes.Length / (bitsPerSample / 8);
            // 初始化float数组
            float[] floats = new float[samplesCount];

            for (int i = 0; i < floats.Length; i++)
            {
                // 假设每个样本占用2个字节（16位）
                // 将两个字节组合成一个16位整数，注意小端和大端问题
                // 小端模式（低位字节在前）：
                floats[i] = (short)((bytes[i * 2 + 0] | (bytes[i * 2 + 1] << 8)) & 0xffff/*十六进制的ffff也就是16个1，只取前16位二进制数字也就是16bit的int值*/) / 32767f;
            }
            return floats;
        }

        /// <summary>
        /// Disabling the component stops playback, closes the port and stops the coroutines,
        /// without calling Reset.
        /// </summary>
        private void OnDisable()
        {
            ResetEvent();
        }
    }

    /// <summary>
    /// Serializable request layout in which field names become JSON keys, so renaming a field
    /// changes the message sent.
    /// </summary>
    [Serializable]
    public class RunTaskInstructionForTTS
    {
        public Header header = new Header("");
        public Payload payload = new Payload();

        /// <summary>
        /// Replaces the header and payload set by the field initialisers. Each instance gets a
        /// newly generated task_id when none is given.
        /// </summary>
        public RunTaskInstructionForTTS(string _model = "cosyvoice-v1", string _task_id = "", string _streaming = "out")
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
            public string streaming = "out";
            /// <summary>
            /// A null or empty id is replaced by a generated UUID.
            /// </summary>
            public Header(string _task_id = "")
            {
                if (String.IsNullOrEmpty(_task_id))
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
            /// <summary>
            /// Overwritten by the outer constructor and again in CreateRunTaskInstruction.
            /// </summary>
            public string model = "cosyvoice-v1";
            public string task_group = "audio";
            public string task = "tts";
            public string function = "SpeechSynthesizer";
            public TextInput input = new TextInput();
            public Parameters parameters = new Parameters();
            /// <summary>
            /// 输入文本
            /// </summary>
            [Serializable]
            public class TextInput
            {
                /// <summary>
                /// 待合成的文本，文本长度最大支持2,000字符，支持中文、英文、日语（平假名、片假名、寒暄、语气词等），当设置enable_ssml为false时，合成的音频中会朗读出指定的这段文本。如果是流式输入（即call run-task后多次调用continue-task），需要设置每次的文本长度<20000, 且所有continue-task的文本累加总和，也要小于20000字符。如果是整体输入，只需要调用continue-task一次。
                /// </summary>
                public string text;
            }
            /// <summary>
            /// 模型的输入类参数，参数为Key-Value对结构。
            /// </summary>
            [Serializable]
            public class Parameters
            {
                public string text_type = "PlainText";//可选，string类型，默认值是PlainText。目前，PlainText是唯一可选项。
                public string voice = "longxiaochun";//必填，string类型，发音⼈。取决于所选模型，不同的模型支持不同的播报音色，参考对应的声音列表：CosyVoice-v1,CosyVoice-v2。使用音色的模型必须与之匹配
                public string format = "wav";//可选，string类型，合成音频的编码格式，示例值：合成音频的编码格式。支持pcm、wav、mp3，默认值是wav。对于安装的插件不支持识别wav、mp3这类格式，需要用pcm格式，默认会生成wav格式文件
                /// <summary>
                /// CreateRunTaskInstruction replaces this with the sampleRate constant, so the
                /// decoder and the request always agree.
                /// </summary>
                public int sample_rate = 22050;//可选，int类型，合成音频的采样率，单位为Hz。目前支持8000,16000,22050，24000,44100,48000，默认为22050。
                public int volume = 50;//可选，int类型，合成音频的音量。取值范围：[0, 100]，默认值是50。
                public int rate = 1;//可选，float类型，合成音频的语速。取值范围：[0.5, 2]，默认值为1。
                public int pitch = 1;//可选，float类型，合成音频的语调。取值范围：[0.5, 2]，默认值为1。
                public bool word_timestamp_enabled = false;//可选，bool类型，是否开启字级别时间戳，主要用于生成音频文件的字幕。默认值为false。该功能目前只适用于大模型合成音色。可以在result-generated事件中通过sentence-end事件的payload中获取时间戳信息和返回控制。
                public bool phoneme_timestamp_enabled = false;//可选，bool类型，是否开启音素级别时间戳信息，需要在时间戳获取，调动支持word_timestamp_enabled，默认为false。仅piper模型支持，cosyvoice模型暂时不支持
            }
        }
    }
}

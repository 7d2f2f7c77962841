/*
 * Captures audio from the first microphone and produces several outputs: the live AudioClip once
 * capture begins, a comma-joined spectrum string every frame, a clip of the recorded samples when
 * the transfer ends, and optionally a WAV file of the raw PCM. StartTransData checks the lock and
 * the device list, starts the GetStreamingAudio coroutine and locks the entrance. The coroutine
 * waits for the microphone, plays the clip muted and loops each frame until time runs out, an
 * interrupt is requested, silence lasts too long, transferring turns false or recording stops.
 * EndTransData builds the final clip, stops the microphone and calls Reset.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Events;

namespace Wormhole
{
    /// <summary>麦克风输入数据的多维度输出的数据转换虫洞脚本</summary>
    /// <remarks>
    /// <para>由于涉及到输出音频AudioClip的初始化，所以要求：建议Editor模式下调用Initialize，否则要手动打开麦克风开关</para>
    /// </remarks>
    public class WmhMicrophoneToMulti : WormHoleBase
    {
        /// <summary>
        /// Passed both to Microphone.Start and to SaveWav.
        /// </summary>
        internal const int sampleRate = 16000;  // 采样率 (Hz)
        internal const int bitsPerSample = 16;  // 位深度 (16-bit PCM)
        /// <summary>
        /// With 2 bytes per sample this gives samplesPerChunk = 3200 / 2 = 1600 samples.
        /// </summary>
        internal const int chunkSize = 3200;    // 每批次的数据大小 (字节数，0.2秒的16位PCM)
        [Header("播放采集到的声音的AudioSource，为空的话会自动创建")]
        public AudioSource playingAudioSource;   //播放器,为空的话会自动创建

        #region 录制的相关变量
        private AudioClip microphoneClip;             //采集到的语音
        private string microphoneName;                //麦克风名字
        [Header("可录制音频长度秒数最大值")]
        public int audioMaxLengthSec = 60;            //可录制音频长度秒数最大值
        private int samplesPerChunk;                 //每次发送的样本数
        private float[] microphoneDataChunk;   //用于存储每批次麦克风数据的块
        /// <summary>
        /// Collects the PCM bytes for the WAV file. It is cleared only when a new capture starts,
        /// so the save at the end of the coroutine still sees the data after EndTransData has run.
        /// </summary>
        private List<byte> bytesList = new List<byte>();
        [Header("标记该实时录制语音是否录制保存")]
        public bool voiceRecord;                     //标记该实时录制语音是否录制保存
        /// <summary>
        /// Subdirectory of Application.persistentDataPath; Initialize creates it only when
        /// voiceRecord is on at that moment.
        /// </summary>
        private const string dirNameForRecordingFile = "TFWmhMicrophoneToMulti";//存储实时录制生成的语音文件子目录名称
        private float startRecordTime;               //开始实时录制的时间
        #endregion

        #region 驱动事件
        [Header("【方法参数必须是AudioClip】虫洞转换输出的第一个数据驱动的事件，AudioClip的一次性对接输出，用于指定同步发声播放")]
        public UnityEvent drivingEventByFirstDatum;      //启动语音后，实时输出的语音
        [Header("音频输出频谱数据float[]连接字符串的频谱类型")]
        public FFTWindow spectrumType; //音频输出频谱数据float[]连接字符串的频谱类型
        [Header("【方法参数必须是string类型】参数string是float[]值用逗号分隔相连的字符串")]
        public UnityEvent drivingEventAllways;      //虫洞转换过程持续驱动该虫洞
        [Header("【方法参数必须是AudioClip】虫洞转换输出结束后的录制所驱动的事件，用于录制音频成果后处理，回放")]
        public UnityEvent drivingAudioClipEventByEndingTransData;   //虫洞转换输出结束后的录制所驱动的事件，用于录制音频成果后处理，回放 
        #endregion

        #region 中断录制相关
        [Header("麦克风开启后，低于silenceThreshold阈值的视为沉默，阈值下持续silenceDuration秒后自动结束MicroPhone")]
        public float silenceThreshold = 0.002f;    //静音阈值
        public float silenceDuration = 5; //沉默持续时间（秒）
        /// <summary>
        /// Set to the current time just before the capture loop, so silence is measured from when
        /// the microphone first delivers samples.
        /// </summary>
        private float lastTimeWithSound = 0;       //上次有声音的时间
        #endregion
        /// <summary>
        /// Set by InterruptTransData and checked by the capture loop, which ends the transfer and
        /// then clears it.
        /// </summary>
        bool interrupted;                      // 中断标志

        #region 
        /// <summary>
        /// Upper bound on waiting for the microphone to report a positive position.
        /// </summary>
        private const float MicrophoneStartTimeoutSec = 10f;
        #endregion

        public override void Initialize()
        {
            base.Initialize();
            if (voiceRecord)
            {
                DirectoryInfo dir = new DirectoryInfo(Path.Combine(Application.persistentDataPath, dirNameForRecordingFile));
                if (!dir.Exists)
                    dir.Create();
            }
        }
        /// <summary>开始数据虫洞传输，语音的实时转换</summary>
        public void StartTransData()
        {
            // Rejects a second start while the entrance is locked; the lock is set at the end of
            // this method, and EndTransData calls Reset.
            if (lockIn)
            {
                Debug.Log("数据虫洞入口处于锁定状态，执行完当前操作可以用Reset方法对其放开");
                return;
            }

            //启动麦克风
            if (Microphone.devices.Length == 0)
            {
                Debug.LogError("没有录音设备，不能启动 WmhMicrophoneToMulti");
                return;
            }

            OnStartTransData();
            // The coroutine runs until its first yield inside this call, so LockIn happens after
            // capture has already begun.
            StartCoroutine(GetStreamingAudio());

            LockIn();
        }
        /// <summary>实时获取麦克风数据</summary>
        /// <returns></returns>
        IEnumerator GetStreamingAudio()
        {
            startRecordTime = Time.time;//数据转换开始时间

            samplesPerChunk = chunkSize / (bitsPerSample / 8); // 计算每批次数据包含的样本数
            microphoneDataChunk = new float[samplesPerChunk];
            bytesList.Clear();

            microphoneName = Microphone.devices[0];
            // Non-looping clip of audioMaxLengthSec seconds at 16 kHz. Once it is full,
            // IsRecording turns false and the loop below ends.
            microphoneClip = Microphone.Start(microphoneName, false, audioMaxLengthSec, sampleRate);

            if (playingAudioSource == null)
            {
                playingAudioSource = gameObject.AddComponent<AudioSource>();
                playingAudioSource.playOnAwake = false;
                playingAudioSource.ignoreListenerVolume = true;
            }

            float micStartTime = Time.time;
            // Waits until the microphone has produced samples; on timeout it ends the transfer and
            // exits without saving any WAV.
            while (Microphone.GetPosition(microphoneName) <= 0)
            {
                if (Time.time - micStartTime > MicrophoneStartTimeoutSec)
                {
                    Debug.LogError("麦克风启动超时，采集中止");
                    EndTransData();
                    yield break;
                }
                yield return null;
            }

            // The clip plays muted, and the per-frame spectrum below is read from this source.
            playingAudioSource.mute = true;
            playingAudioSource.clip = microphoneClip;
            playingAudioSource.Play();
            //唤醒成功，数据转换输出的第一个输出，用于指定同步发声播放
            haveResultData = true;
            if (haveDataIn && haveResultData)
            {
                if (!drivenByFirstDatum)
                    DriveEventWithAudioClip(drivingEventByFirstDatum, playingAudioSource.clip, out drivenByFirstDatum);
            }

            // micPosition - samplesAvailable is the read offset; both start equal, so reading
            // begins at sample 0.
            int micPosition = Microphone.GetPosition(microphoneName);// 获取当时录音截止采样位置
            int samplesAvailable = micPosition; // 计算下一次需要从麦克风剪辑中读取的可用样本数量

            lastTimeWithSound = Time.time;
            while (transferring && Microphone.IsRecording(microphoneName))//检测是否仍在传输并且麦克风仍在录制
            {
                // Copies whole 1600-sample chunks while enough new samples exist. Example: with
                // offset 0 and position 3500 it reads chunks at 0 and 1600, moves the offset to
                // 3200 and waits, since only 300 samples remain.
                while (voiceRecord && Microphone.GetPosition(microphoneName) - (micPosition - samplesAvailable) >= samplesPerChunk)
                {
                    microphoneClip.GetData(microphoneDataChunk, micPosition - samplesAvailable);
                    // 将float[]转换为byte[]
                    byte[] bytesData = SoundUtility.ConvertFloatArrayToByteArray(microphoneDataChunk, bitsPerSample);
                    // 下一轮取数据样本数量偏移量更新
                    samplesAvailable -= samplesPerChunk;
                    //实时更新数据字节流
                    bytesList.AddRange(bytesData);
                }
                //实时获取音频剪辑的频谱数据
                float[] spectrum = new float[128];
                // Reads 128 bins from channel 0 using the chosen FFT window.
                playingAudioSource.GetSpectrumData(spectrum, 0, spectrumType);

                #region 语音频谱实时驱动的事件目标方法
                if (drivingEventAllways != null)
                {
                    string spectrumStr = "";
                    for (int i = 0; i < spectrum.Length; i++)
                    {
                        spectrumStr += spectrum[i].ToString() + ",";
                    }
                    if (spectrumStr.EndsWith(","))
                    {
                        spectrumStr = spectrumStr.TrimEnd(',');
                    }
                    // The drive result is written into transferring, which is also the loop
                    // condition.
                    DriveEventWithString(drivingEventAllways, spectrumStr, out transferring);
                }
                #endregion


                #region 结束数据转换的判断条件
                //时间到了，中止当前的语音采集
                if (Time.time - startRecordTime > audioMaxLengthSec)
                {
                    // Elapsed time beyond audioMaxLengthSec ends the capture even if the clip is
                    // still recording.
                    EndTransData();
                    break; 
                }
                // 语音被中止
                if (interrupted)
                {
                    Debug.LogWarning("当前语音是指令，已自动中断识别文本的进程");
                    // EndTransData runs before the flag is cleared, and the break then leads to
                    // the WAV save below.
                    EndTransData();
                    interrupted = false;
                    break ;
                }
                //沉默时间过长被自动关闭
                if (spectrum != null)
                {
                    // A silent frame ends the capture only once silence has lasted longer than
                    // silenceDuration; any frame with sound restarts that timer.
                    if (SoundUtility.IsSilent(spectrum, silenceThreshold))
                    {
                        if (Time.time - lastTimeWithSound > silenceDuration)
                        {
                            Debug.LogWarning("沉默时间超过设定的时长，本轮转换自动关闭");
                            EndTransData();
                            break;
                        }
                    }
                    else
                    {
                        lastTimeWithSound = Time.time;
                    }
                }
                #endregion
                yield return null;
            }

            //语音录制保存
            if (voiceRecord)
            {
                // Reached after every loop exit except the start timeout; it writes mono 16-bit
                // PCM to a file named from the object name and a timestamp.
                SoundUtility.SaveWav(Path.Combine(Application.persistentDataPath, dirNameForRecordingFile, gameObject.name + System.DateTime.Now.ToString("yyyyMMddHHmmss") + ".wav"), bytesList.ToArray(), sampleRate, 1, bitsPerSample);
            }
        }


        /// <summary>结束数据虫洞传输</summary>
        public override void EndTransData()
        {
            base.EndTransData();
            if (drivingAudioClipEventByEndingTransData != null)
            {
                // The position and data are read here, before Microphone.End and before
                // microphoneClip is cleared below, since copying the recorded part needs both.
                int recordedSamples = Microphone.GetPosition(microphoneName);
                if (recordedSamples > 0 && microphoneClip != null)
                {
                    //截取已录制的部分作为新的音频剪辑输出
                    float[] recordedData = new float[recordedSamples];
                    microphoneClip.GetData(recordedData, 0);
                    // The new clip holds only the first recordedSamples samples, with the source
                    // clip's channel count and frequency.
                    AudioClip recordedClip = AudioClip.Create("TempRecording", recordedSamples, microphoneClip.channels, microphoneClip.frequency, false);
                    recordedClip.SetData(recordedData, 0);
                    bool clipDriven;
                    DriveEventWithAudioClip(drivingAudioClipEventByEndingTransData, recordedClip, out clipDriven);
                }
            }
            if (!string.IsNullOrEmpty(microphoneName))
                Microphone.End(microphoneName);
            microphoneClip = null;
            Reset();
        }

        /// <summary>打断麦克风转换</summary>
        public void InterruptTransData()
        {
            interrupted = true;
        }

        /// <summary>
        /// Stops a running microphone when the component is disabled, without going through
        /// EndTransData or its events.
        /// </summary>
        private void OnDisable()
        {
            if (!string.IsNullOrEmpty(microphoneName) && Microphone.IsRecording(microphoneName))
            {
                Microphone.End(microphoneName);
            }
        }
    }
}

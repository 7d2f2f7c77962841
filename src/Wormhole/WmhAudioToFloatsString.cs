/*
 * Plays an AudioClip on an AudioSource and, each frame while transferring, turns either its
 * spectrum or its newly elapsed raw samples into a comma-separated string for drivingEventAllways.
 * StartTransData sets the clip, starts playback and the coroutine, then locks; EndTransData stops
 * the source and resets.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Events;

namespace Wormhole
{
    public class WmhAudioToFloatsString : WormHoleBase
    {
        [Header("声音来源")]
        public AudioSource sourceAudioSource;

        [Header("标记输出的float字符串是否来自于频谱，是的话spectrumType决定频谱类型，否的话来自于采样且spectrumType无效")]
        public bool floatFromSpectrumData = true;
        private AudioClip clip;
        public FFTWindow spectrumType;
        [Header("【方法参数必须是string类型】参数string是float[]值用逗号分隔相连的字符串")]
        public UnityEvent drivingEventAllways;
        /// <summary>
        /// A missing source is created with playOnAwake false, so the auto-start below happens only
        /// for an assigned source that has a clip and playOnAwake on.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();
            if (sourceAudioSource == null)
            {
                sourceAudioSource=gameObject.AddComponent<AudioSource>();
                sourceAudioSource.playOnAwake = false;
                sourceAudioSource.ignoreListenerVolume = true;
            }

            if (sourceAudioSource != null && sourceAudioSource.clip != null&&sourceAudioSource.playOnAwake)
            {
                StartTransData(sourceAudioSource.clip);
            }
        }

        public void StartTransData(AudioClip _audioClip)
        {
            if (lockIn)
            {
                Debug.Log("数据虫洞入口处于锁定状态，执行完当前操作可以用Reset方法对其放开");
                return;
            }
            if (sourceAudioSource == null || _audioClip == null)
            {
                Debug.Log("转换传送的数据不能为空");
                return;
            }
            OnStartTransData();
            if (_audioClip != null)
            {
                sourceAudioSource.clip= _audioClip;
                // clip is set only here, so sample mode always reads the clip of the last start.
                clip = sourceAudioSource.clip;
            }
            sourceAudioSource.Play();
            StartCoroutine(TransAudioToFloatsString());
            LockIn();
        }

        private IEnumerator TransAudioToFloatsString()
        {
            var preTime = Time.time;
            var sampleOffset = 0;
            // Skipping one frame makes the first sample window at least one frame long.
            yield return null;
            while (transferring)
            {
                float[] floats;
                if (floatFromSpectrumData)
                {
                    // 128 bins are read from channel 0 each frame, whatever the clip.
                    floats = new float[128];
                    sourceAudioSource.GetSpectrumData(floats, 0, spectrumType);
                }
                else
                {
                    // Samples are read by elapsed time from the clip data, not from the playback
                    // position. For example, 0.02 s at 44100 Hz gives 882 frames, and stereo
                    // doubles that to 1764 floats because GetData fills interleaved channels. The
                    // offset advances by frames, and once it reaches clip.samples the array and
                    // the string are empty.
                    int sampleCount = (int)((Time.time - preTime) * clip.frequency);
                    int remainSampleCount = clip.samples - sampleOffset;
                    floats = new float[Mathf.Min(sampleCount, remainSampleCount) * clip.channels];
                    clip.GetData(floats, sampleOffset);
                    sampleOffset += floats.Length / clip.channels;
                    preTime = Time.time;
                }
                var floatsString = "";
                for (int i = 0; i < floats.Length; i++)
                {
                    floatsString += floats[i] + ",";
                }

                if (floatsString.EndsWith(","))
                {
                    floatsString = floatsString.TrimEnd(',');
                }
                if (drivingEventAllways != null)
                {
                    // The event call writes transferring back through out, which decides whether
                    // the loop runs again.
                    DriveEventWithString(drivingEventAllways, floatsString, out transferring);
                }

                yield return null;
            }
        }

        public override void EndTransData()
        {
            base.EndTransData();
            if (sourceAudioSource != null)
            {
                sourceAudioSource.Stop();
            }
            Reset();
        }
    }
}

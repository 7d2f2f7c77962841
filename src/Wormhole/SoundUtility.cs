/*
 * Converts between raw PCM audio, float sample arrays, WAV files and Unity AudioClips. Saving
 * writes a fixed 44-byte PCM header through WriteWavHeader and then the sample bytes. Loading
 * reads format fields at fixed offsets of that same layout, skips 44 bytes and turns the rest into
 * floats through ByteArrayToFloatArray, which ConvertFloatArrayToByteArray reverses. IsSilent
 * keeps a peak level in a static field that every call shares.
 */
using System;
using UnityEngine;
using System.IO;

namespace Wormhole
{
    public class SoundUtility
    {
        /// <summary>
        /// Largest peak IsSilent has seen since the class loaded; it is static, so all callers
        /// share it, and it only ever grows.
        /// </summary>
        static float maxVolumeHistory;

        /// <summary>
        /// 将字节组转为wav音频（比如把服务器反馈的音频数据保存到客户端之中可以播放）
        /// 前面44个字节是文件头，里面 包含采样率，声道数，等信息
        /// 在文件头之后的字节流都是有实际意义的文件数据，可以直接播放的
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="audioData"></param>
        /// <param name="sampleRate"></param>
        /// <param name="channels"></param>
        /// <param name="bitsPerSample"></param>
        public static void SaveWav(string filePath, byte[] audioData, int sampleRate, int channels, int bitsPerSample)
        {
            // FileMode.Create overwrites an existing file, and the using block closes the stream
            // even if a write throws.
            using (FileStream fs = new FileStream(filePath, FileMode.Create))
            {
                // 写入 WAV 文件头
                WriteWavHeader(fs, audioData.Length / (bitsPerSample / 8), sampleRate, channels, bitsPerSample);

                // 写入音频数据
                WriteAudioData(fs, audioData);
            }
        }

        /// <summary>
        /// 将音频数组转为字节组 然后 保存到文件之中
        /// 可以保存设备麦克风录得的音频到文件之中（成为有一定格式的wav音频文件）
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="samples"></param>
        /// <param name="sampleRate"></param>
        public static void SaveWav(string filePath, float[] samples, int sampleRate)
        {
            // 将 PCM 数据转换为 16 位有符号整数（short）
            short[] intData = new short[samples.Length];
            for (int i = 0; i < samples.Length; i++)
            {
                // Scales the -1..1 float range onto the short range, truncating toward zero: 0.5
                // becomes 16383.
                intData[i] = (short)(samples[i] * short.MaxValue);
            }

            using (FileStream fs = new FileStream(filePath, FileMode.Create))
            {
                // 写入 WAV 文件头
                WriteWavHeader(fs, intData.Length, sampleRate, 1, 16);

                // 写入 PCM 数据
                WritePcmData(fs, intData);
            }
        }

        /// <summary>
        /// dataLength is a sample count across all channels; the byte count for the data chunk is
        /// derived from it here.
        /// </summary>
        static void WriteWavHeader(FileStream fs, int dataLength, int sampleRate, int channels, int bitsPerSample)
        {
            // WAV 文件头结构：
            // [RIFF][filesize][WAVE][fmt ][16][audioformat][numchannels][samplerate][byterate][blockalign][bits per sample][data][datalength]

            int byteRate = sampleRate * channels * (bitsPerSample / 8);
            // Bytes per frame: 2 channels at 16 bits gives 4.
            int blockAlign = channels * (bitsPerSample / 8);
            int subChunk2Size = dataLength * (bitsPerSample / 8);
            // 36 is the 44-byte header minus the 8 bytes of "RIFF" and this size field, so
            // chunkSize equals the file size minus 8.
            int chunkSize = 36 + subChunk2Size;

            fs.Write(System.Text.Encoding.UTF8.GetBytes("RIFF"), 0, 4);
            fs.Write(BitConverter.GetBytes(chunkSize), 0, 4);
            fs.Write(System.Text.Encoding.UTF8.GetBytes("WAVE"), 0, 4);

            fs.Write(System.Text.Encoding.UTF8.GetBytes("fmt "), 0, 4);
            // 16 is the fmt body length for plain PCM, and AudioFormat 1 marks uncompressed PCM.
            fs.Write(BitConverter.GetBytes(16), 0, 4); // Subchunk1Size
            fs.Write(BitConverter.GetBytes((short)1), 0, 2); // AudioFormat
            fs.Write(BitConverter.GetBytes((short)channels), 0, 2); // NumChannels
            fs.Write(BitConverter.GetBytes(sampleRate), 0, 4); // SampleRate
            fs.Write(BitConverter.GetBytes(byteRate), 0, 4); // ByteRate
            fs.Write(BitConverter.GetBytes((short)blockAlign), 0, 2); // BlockAlign
            fs.Write(BitConverter.GetBytes((short)bitsPerSample), 0, 2); // BitsPerSample

            fs.Write(System.Text.Encoding.UTF8.GetBytes("data"), 0, 4);
            // ToAudioClip does not read this field; it treats everything after byte 44 as samples.
            fs.Write(BitConverter.GetBytes(subChunk2Size), 0, 4);
        }

        static void WritePcmData(FileStream fs, short[] pcmData)
        {
            foreach (var sample in pcmData)
            {
                // Two bytes per sample, one write per sample.
                fs.Write(BitConverter.GetBytes(sample), 0, 2);
            }
        }

        static void WriteAudioData(FileStream fs, byte[] audioData)
        {
            // 直接写入音频数据
            fs.Write(audioData, 0, audioData.Length);
        }

        /// <summary>
        /// 将wav字节流转为可播放音频
        /// （比如从服务器获取到wav字节音频数据流 用Unity中的UnityWebRequest 的 DownloadHandlerBuffer.GetData()方法能够获取到数据流，再用该方法就可以转为可播放音频）
        /// </summary>
        /// <param name="wavFileData"></param>
        /// <param name="isHead"></param>
        /// <returns></returns>
        public static AudioClip ToAudioClip(byte[] wavFileData, bool isHead = false)
        {
            // 从wav数据中获取采样率、声道数和位深度
            int sampleRate = BitConverter.ToInt32(wavFileData, 24);
            // These offsets follow the header layout WriteWavHeader produces: channels at 22,
            // sample rate at 24, byte rate at 28, bits per sample at 34.
            int channels = BitConverter.ToInt16(wavFileData, 22);
            int byteRate = BitConverter.ToInt32(wavFileData, 28);
            int bitsPerSample = BitConverter.ToInt16(wavFileData, 34);

            // 去除头部44字节，获取纯净的音频数据
            int headerSize = 44;
            int dataLength = wavFileData.Length - headerSize;
            byte[] audioData = new byte[dataLength];
            // Every byte after the 44-byte header is copied as sample data.
            Array.Copy(wavFileData, headerSize, audioData, 0, dataLength);

            // 创建一个AudioClip，使用实际的采样率和声道数
            AudioClip audioClip = AudioClip.Create("StreamedAudio", dataLength / channels / (bitsPerSample / 8), channels, sampleRate, false);

            // 将字节数组转换为浮点数数组，用于设置AudioClip的数据
            float[] floatArray = new float[dataLength / (bitsPerSample / 8)];
            // floatArray holds one interleaved value per channel per frame: 88200 bytes of 16-bit
            // stereo give 44100 floats and a 22050-frame clip.
            ByteArrayToFloatArray(audioData, floatArray, channels, bitsPerSample);

            // 设置AudioClip的数据
            audioClip.SetData(floatArray, 0);

            // The clip is created non-streamed, with all its data already set.
            return audioClip;
        }

        /// <summary>
        /// 将字节组转为浮点数组 （可以播放时先转一次）
        /// </summary>
        /// <param name="byteArray"></param>
        /// <param name="floatArray"></param>
        /// <param name="channels"></param>
        /// <param name="bitsPerSample"></param>
        public static void ByteArrayToFloatArray(byte[] byteArray, float[] floatArray, int channels, int bitsPerSample)
        {
            // Counts whole frames only, so bytes that do not fill a frame are left unread: 10
            // bytes of 16-bit stereo give 2 frames and 8 bytes read.
            int samples = byteArray.Length / (channels * (bitsPerSample / 8));
            int byteIndex = 0;

            for (int i = 0; i < samples * channels; i++)
            {
                // 16-bit samples are signed and divided by 32768, so -32768 maps to exactly -1 and
                // 32767 to just under 1.
                if (bitsPerSample == 16)
                {
                    short sample = BitConverter.ToInt16(byteArray, byteIndex);
                    floatArray[i] = sample / 32768f;
                    byteIndex += 2;
                }
                else if (bitsPerSample == 8)
                {
                    byte sample = byteArray[byteIndex];
                    // 8-bit WAV is unsigned with 128 as silence: 0 gives -1, 128 gives 0, 255
                    // gives about 0.99.
                    floatArray[i] = (sample - 128) / 128f;
                    byteIndex += 1;
                }
                else
                {
                    // Any other depth logs once and returns at the first sample, leaving
                    // floatArray as it was.
                    Debug.LogError("Unsupported bits per sample: " + bitsPerSample);
                    return;
                }
            }
        }

        /// <summary>
        /// 将浮点数组转为字节组 （保存wav音频时需要用到）
        /// </summary>
        /// <param name="audioData"></param>
        /// <param name="bitsPerSample"></param>
        /// <returns></returns>
        public static byte[] ConvertFloatArrayToByteArray(float[] audioData, int bitsPerSample)
        {
            // Any depth other than 8 is written as 16-bit samples below.
            byte[] byteArray = new byte[audioData.Length * (bitsPerSample / 8)];
            int byteArrayIndex = 0;

            for (int i = 0; i < audioData.Length; i++)
            {
                if (bitsPerSample == 8)
                {
                    // Inverse of the 8-bit read: 0 becomes 128, 1 becomes 255, -1 becomes 1.
                    byteArray[byteArrayIndex] = (byte)(audioData[i] * 127 + 128); // 8位为无符号整数
                    byteArrayIndex += 1;
                    continue;
                }
                short sample = (short)(audioData[i] * 32767); // 转换为16位整数
                byteArray[byteArrayIndex] = (byte)(sample & 0xFF);
                // Low byte first, as WAV stores it: 1000 (0x03E8) is written as E8 then 03.
                byteArray[byteArrayIndex + 1] = (byte)((sample >> 8) & 0xFF);
                byteArrayIndex += 2;
            }

            return byteArray;
        }

        /// <summary>
        /// 判断一段数据是否是静音（在录制麦克风的时候可以防止录到自己的播放的声音 比如开会 别人都带着耳机就没有不必要的麦克风声响）
        /// </summary>
        /// <param name="_samples"></param>
        /// <param name="silenceThreshold"></param>
        /// <returns></returns>
        public static bool IsSilent(float[] _samples, float silenceThreshold)
        {
            // The peak is the largest raw value, so an empty array or one holding only negative
            // samples leaves it at 0.
            float maxVolum = 0;
            for (int i=0,imax= _samples.Length; i < imax; i++)
            {
                float vol = _samples[i];
                if (vol > maxVolum) maxVolum = vol;
            }
            // The shared history is updated and logged only when a new record is set.
            if (maxVolum > maxVolumeHistory)
            {
                maxVolumeHistory = maxVolum;
                Debug.Log("累计历史最大值 : "+maxVolumeHistory);
            }
            // The comparison is strict, so a peak exactly equal to the threshold does not count as
            // silent.
            return maxVolum < silenceThreshold;
        }
    }
}

/*
 * Tests the audio wormholes and SoundUtility using sine tones and the scene's microphone.
 * Microphone adds a WmhMicrophoneToMulti and wires all four of its events to an AiProbe, which
 * collects clips, spectrum or sample strings, and ending counts. Each test starts transfer, steps
 * the engine with EngineLoop until the probe has enough data, and then checks the results. The
 * checks cover clip format, spectrum peak bins, recorded amplitude, silence ending, saved WAV
 * files, and PCM round trips. Floats, Peak and Tone are shared by the tests.
 */
using System;
using System.Linq;
using UnityEditor.Events;
using UnityEngine;
using Wormhole;
using Xunit;

namespace SpacePlayer.Tests
{
    /// <summary>The local audio wormholes: the stand-in's microphone records a 440 Hz tone of amplitude 0.3.</summary>
    public class AudioTests : SceneTest
    {
        /// <summary>
        /// Parses one comma-separated string from a probe; the string must not be empty, since
        /// float.Parse would throw on it.
        /// </summary>
        static float[] Floats(string csv) => csv.Split(',').Select(float.Parse).ToArray();
        /// <summary>
        /// Gives the index of the first largest value, which is the peak bin for a spectrum.
        /// </summary>
        static int Peak(float[] spectrum) => Array.IndexOf(spectrum, spectrum.Max());

        /// <summary>
        /// Samples a sine of amplitude 0.5; for example, hz 1000 at rate 16000 gives 16 samples per
        /// cycle.
        /// </summary>
        static float[] Tone(float hz, int rate, int n) => Enumerable.Range(0, n).Select(i => (float)(0.5 * Math.Sin(2 * Math.PI * hz * i / rate))).ToArray();

        /// <summary>
        /// The optional inspector sets fields on the component before the listeners are wired and
        /// the engine is stepped.
        /// </summary>
        static (WmhMicrophoneToMulti, AiProbe) Microphone(Action<WmhMicrophoneToMulti> inspector = null)
        {
            var mic = new GameObject("Mic").AddComponent<WmhMicrophoneToMulti>();
            inspector?.Invoke(mic);
            var probe = new GameObject("Probe").AddComponent<AiProbe>();
            // Both the first-datum event and the ending-transfer event go to probe.Clip, so
            // clips[0] is the live clip and the last clip is the recording.
            UnityEventTools.AddObjectPersistentListener<AudioClip>(mic.drivingEventByFirstDatum, probe.Clip, null);
            UnityEventTools.AddStringPersistentListener(mic.drivingEventAllways, probe.Text, "");
            UnityEventTools.AddObjectPersistentListener<AudioClip>(mic.drivingAudioClipEventByEndingTransData, probe.Clip, null);
            UnityEventTools.AddVoidPersistentListener(mic.endingEvent, probe.Ending);
            // Steps the engine once, so every test starts from a scene that has run one frame.
            EngineLoop.Step();
            return (mic, probe);
        }

        [Fact]
        public void MicrophoneGivesLiveClipSpectrumEachFrameAndRecordedClip()
        {
            var (mic, probe) = Microphone(m => m.spectrumType = FFTWindow.Hanning);
            mic.StartTransData();
            // Twenty spectrum strings means the wormhole has produced about twenty frames of data.
            Assert.True(EngineLoop.RunUntil(() => probe.texts.Count >= 20, 5));
            mic.InterruptTransData();
            Assert.True(EngineLoop.RunUntil(() => probe.endings > 0, 5));
            // Exactly two clips are expected: one from the first datum and one from the end of
            // transfer.
            Assert.Equal(2, probe.clips.Count);
            Assert.Equal((16000, 60f), (probe.clips[0].frequency, probe.clips[0].length));   // the live microphone clip
            var spectrum = Floats(probe.texts.Last());
            Assert.Equal(128, spectrum.Length);
            // At 16000 Hz the spectrum covers 8000 Hz in 128 bins of 62.5 Hz; 440 / 62.5 = 7.04,
            // so the peak lands in bin 7.
            Assert.Equal(7, Peak(spectrum));   // 440 Hz in 62.5 Hz bins
            var recorded = probe.clips[1];
            var samples = new float[recorded.samples];
            recorded.GetData(samples, 0);
            Assert.InRange(recorded.length, 0.05f, 3f);
            // The microphone tone has amplitude 0.3, so the recorded peak must be just under or
            // equal to that.
            Assert.InRange(samples.Max(), 0.29f, 0.3f);
        }

        [Fact]
        public void MicrophoneEndsAfterSilence()
        {
            // A threshold of 1 is above the 0.3 tone, so everything counts as silence and the
            // session ends after 0.3 s.
            var (mic, probe) = Microphone(m => { m.silenceThreshold = 1; m.silenceDuration = 0.3f; });   // the tone counts as silence
            mic.StartTransData();
            Assert.True(EngineLoop.RunUntil(() => probe.endings > 0, 3));
            // The recording must be at least the 0.3 s silence duration long and not much more.
            Assert.InRange(probe.clips.Last().length, 0.3f, 1.5f);
        }

        [Fact]
        public void MicrophoneSavesWhatEachSessionRecorded()
        {
            // A unique temporary folder serves as the persistent data path, so saved WAVs from
            // other runs cannot match.
            var dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "cam-" + Guid.NewGuid().ToString("N"));
            // The old value is kept so the finally block can restore it.
            var old = Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH");
            Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", dir);
            try
            {
                var (mic, probe) = Microphone(m => m.voiceRecord = true);
                foreach (var name in new[] { "Mic1", "Mic2" })
                {
                    // Renaming the object per session changes the WAV file prefix, so each
                    // session's file can be found on its own.
                    mic.gameObject.name = name;
                    // Counters are snapshotted so the waits below count only this session's
                    // events.
                    int endings = probe.endings, texts = probe.texts.Count;
                    float start = Time.time;
                    mic.StartTransData();
                    // The wait requires at least 0.5 s and ten strings, so at least a few
                    // 1600-sample chunks get saved.
                    Assert.True(EngineLoop.RunUntil(() => probe.texts.Count >= texts + 10 && Time.time - start > 0.5f, 5));
                    mic.InterruptTransData();
                    Assert.True(EngineLoop.RunUntil(() => probe.endings > endings, 5));
                    var recorded = new float[probe.clips.Last().samples];
                    probe.clips.Last().GetData(recorded, 0);
                    // Assert.Single proves that one file was written for this session under the
                    // wormhole's folder.
                    var file = Assert.Single(System.IO.Directory.GetFiles(System.IO.Path.Combine(dir, "TFWmhMicrophoneToMulti"), name + "*.wav"));
                    var saved = SoundUtility.ToAudioClip(System.IO.File.ReadAllBytes(file));
                    var samples = new float[saved.samples];
                    saved.GetData(samples, 0);
                    // 1600 samples at 16000 Hz is 0.1 s; the saved file may lack at most one
                    // unfinished chunk.
                    Assert.InRange(saved.samples, recorded.Length - 1600, recorded.Length);   // whole 1600-sample chunks, read as they are recorded
                    // The saved samples must match the start of the recorded clip.
                    Assert.Equal(recorded.Take(samples.Length), samples, (a, b) => Math.Abs(a - b) < 1e-3f);
                }
            }
            finally
            {
                // Restores the variable and removes the folder even when an assert fails.
                Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", old);
                if (System.IO.Directory.Exists(dir)) System.IO.Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void PlayingClipGivesItsSpectrumEachFrame()
        {
            var wmh = new GameObject("Audio").AddComponent<WmhAudioToFloatsString>();
            wmh.spectrumType = FFTWindow.Blackman;
            var probe = new GameObject("Probe").AddComponent<AiProbe>();
            UnityEventTools.AddStringPersistentListener(wmh.drivingEventAllways, probe.Text, "");
            EngineLoop.Step();
            var clip = AudioClip.Create("tone", 16000, 1, 16000, false);
            // A one-second 1000 Hz tone at 16000 Hz.
            clip.SetData(Tone(1000, 16000, 16000), 0);
            wmh.StartTransData(clip);
            Assert.True(EngineLoop.RunUntil(() => probe.texts.Count >= 10, 3));
            // 1000 / 62.5 = 16 exactly, so the peak bin is 16.
            Assert.Equal(16, Peak(Floats(probe.texts.Last())));   // 1000 Hz in 62.5 Hz bins
            wmh.EndTransData();
            // EndTransData must stop the source the wormhole played the clip on.
            Assert.False(wmh.sourceAudioSource.isPlaying);
        }

        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        public void ClipPlayingOnAwakeGivesItsSamplesFrameByFrame(int channels)
        {
            var go = new GameObject("Audio");
            var source = go.AddComponent<AudioSource>();
            source.clip = AudioClip.Create("tone", 4000, channels, 16000, false);
            // Rate and length are scaled by channels so the buffer fills every interleaved value
            // of the 4000 frames.
            source.clip.SetData(Tone(300, 16000 * channels, 4000 * channels), 0);
            var wmh = go.AddComponent<WmhAudioToFloatsString>();
            wmh.sourceAudioSource = source;
            // With spectrum off, the wormhole emits raw samples instead of spectrum values.
            wmh.floatFromSpectrumData = false;
            var probe = new GameObject("Probe").AddComponent<AiProbe>();
            UnityEventTools.AddStringPersistentListener(wmh.drivingEventAllways, probe.Text, "");
            // Empty strings are counted as zero because "".Split still yields one element.
            Assert.True(EngineLoop.RunUntil(() => probe.texts.Sum(t => t.Length == 0 ? 0 : t.Split(',').Length) >= 4000 * channels, 3));
            var all = probe.texts.Where(t => t.Length > 0).SelectMany(Floats).ToArray();
            var expected = new float[4000 * channels];
            source.clip.GetData(expected, 0);
            // Samples across all frames, concatenated, must reproduce the clip in order.
            Assert.Equal(expected, all.Take(4000 * channels), (a, b) => Math.Abs(a - b) < 1e-5f);
        }

        [Fact]
        public void SoundUtilityWritesWavAndConvertsPcm()
        {
            var path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "i9-" + Guid.NewGuid().ToString("N") + ".wav");
            // 2205 samples at 22050 Hz is 0.1 s of tone.
            var tone = Tone(440, 22050, 2205);
            try
            {
                SoundUtility.SaveWav(path, tone, 22050);
                var clip = SoundUtility.ToAudioClip(System.IO.File.ReadAllBytes(path));
                var back = new float[clip.samples];
                clip.GetData(back, 0);
                // SaveWav with raw floats gives a mono clip at the given rate with every sample
                // kept.
                Assert.Equal((22050, 1, 2205), (clip.frequency, clip.channels, clip.samples));
                Assert.Equal(tone, back, (a, b) => Math.Abs(a - b) < 1e-4f);

                var stereo = tone.SelectMany(v => new[] { v, -v }).ToArray();   // left and right interleaved
                // The four-argument overload takes bytes already converted to 16-bit along with
                // the channel count and bit depth.
                SoundUtility.SaveWav(path, SoundUtility.ConvertFloatArrayToByteArray(stereo, 16), 22050, 2, 16);
                clip = SoundUtility.ToAudioClip(System.IO.File.ReadAllBytes(path));
                back = new float[clip.samples * 2];
                clip.GetData(back, 0);
                // clip.samples counts frames per channel, which is why the buffer above is twice
                // as long.
                Assert.Equal((22050, 2, 2205), (clip.frequency, clip.channels, clip.samples));
                Assert.Equal(stereo, back, (a, b) => Math.Abs(a - b) < 1e-4f);
            }
            finally { System.IO.File.Delete(path); }
            // These PCM round trips need no file, so they run after the finally block.
            var pcm = SoundUtility.ConvertFloatArrayToByteArray(tone, 16);
            var floats = new float[tone.Length];
            SoundUtility.ByteArrayToFloatArray(pcm, floats, 1, 16);
            Assert.Equal(tone, floats, (a, b) => Math.Abs(a - b) < 1e-4f);
            var pcm8 = SoundUtility.ConvertFloatArrayToByteArray(tone, 8);     // one unsigned byte a sample
            Assert.Equal(tone.Length, pcm8.Length);
            SoundUtility.ByteArrayToFloatArray(pcm8, floats, 1, 8);
            // One byte gives 256 steps of 1/128 across -1 to 1; the tolerance allows two steps.
            Assert.Equal(tone, floats, (a, b) => Math.Abs(a - b) < 1 / 64f);
            // The tone peaks near 0.5, which exceeds 0.4 but stays below 0.6.
            Assert.False(SoundUtility.IsSilent(tone, 0.4f));
            Assert.True(SoundUtility.IsSilent(tone, 0.6f));
        }
    }
}

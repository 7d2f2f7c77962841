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
        static float[] Floats(string csv) => csv.Split(',').Select(float.Parse).ToArray();
        static int Peak(float[] spectrum) => Array.IndexOf(spectrum, spectrum.Max());

        static float[] Tone(float hz, int rate, int n) => Enumerable.Range(0, n).Select(i => (float)(0.5 * Math.Sin(2 * Math.PI * hz * i / rate))).ToArray();

        static (WmhMicrophoneToMulti, AiProbe) Microphone(Action<WmhMicrophoneToMulti> inspector = null)
        {
            var mic = new GameObject("Mic").AddComponent<WmhMicrophoneToMulti>();
            inspector?.Invoke(mic);
            var probe = new GameObject("Probe").AddComponent<AiProbe>();
            UnityEventTools.AddObjectPersistentListener<AudioClip>(mic.drivingEventByFirstDatum, probe.Clip, null);
            UnityEventTools.AddStringPersistentListener(mic.drivingEventAllways, probe.Text, "");
            UnityEventTools.AddObjectPersistentListener<AudioClip>(mic.drivingAudioClipEventByEndingTransData, probe.Clip, null);
            UnityEventTools.AddVoidPersistentListener(mic.endingEvent, probe.Ending);
            EngineLoop.Step();
            return (mic, probe);
        }

        [Fact]
        public void MicrophoneGivesLiveClipSpectrumEachFrameAndRecordedClip()
        {
            var (mic, probe) = Microphone(m => m.spectrumType = FFTWindow.Hanning);
            mic.StartTransData();
            Assert.True(EngineLoop.RunUntil(() => probe.texts.Count >= 20, 5));
            mic.InterruptTransData();
            Assert.True(EngineLoop.RunUntil(() => probe.endings > 0, 5));
            Assert.Equal(2, probe.clips.Count);
            Assert.Equal((16000, 60f), (probe.clips[0].frequency, probe.clips[0].length));   // the live microphone clip
            var spectrum = Floats(probe.texts.Last());
            Assert.Equal(128, spectrum.Length);
            Assert.Equal(7, Peak(spectrum));   // 440 Hz in 62.5 Hz bins
            var recorded = probe.clips[1];
            var samples = new float[recorded.samples];
            recorded.GetData(samples, 0);
            Assert.InRange(recorded.length, 0.05f, 3f);
            Assert.InRange(samples.Max(), 0.29f, 0.3f);
        }

        [Fact]
        public void MicrophoneEndsAfterSilence()
        {
            var (mic, probe) = Microphone(m => { m.silenceThreshold = 1; m.silenceDuration = 0.3f; });   // the tone counts as silence
            mic.StartTransData();
            Assert.True(EngineLoop.RunUntil(() => probe.endings > 0, 3));
            Assert.InRange(probe.clips.Last().length, 0.3f, 1.5f);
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
            clip.SetData(Tone(1000, 16000, 16000), 0);
            wmh.StartTransData(clip);
            Assert.True(EngineLoop.RunUntil(() => probe.texts.Count >= 10, 3));
            Assert.Equal(16, Peak(Floats(probe.texts.Last())));   // 1000 Hz in 62.5 Hz bins
            wmh.EndTransData();
            Assert.False(wmh.sourceAudioSource.isPlaying);
        }

        [Fact]
        public void ClipPlayingOnAwakeGivesItsSamplesFrameByFrame()
        {
            var go = new GameObject("Audio");
            var source = go.AddComponent<AudioSource>();
            source.clip = AudioClip.Create("tone", 4000, 1, 16000, false);
            source.clip.SetData(Tone(300, 16000, 4000), 0);
            var wmh = go.AddComponent<WmhAudioToFloatsString>();
            wmh.sourceAudioSource = source;
            wmh.floatFromSpectrumData = false;
            var probe = new GameObject("Probe").AddComponent<AiProbe>();
            UnityEventTools.AddStringPersistentListener(wmh.drivingEventAllways, probe.Text, "");
            Assert.True(EngineLoop.RunUntil(() => probe.texts.Sum(t => t.Length == 0 ? 0 : t.Split(',').Length) >= 4000, 3));
            var all = probe.texts.Where(t => t.Length > 0).SelectMany(Floats).ToArray();
            var expected = new float[4000];
            source.clip.GetData(expected, 0);
            Assert.Equal(expected, all.Take(4000), (a, b) => Math.Abs(a - b) < 1e-5f);
        }

        [Fact]
        public void SoundUtilityWritesWavAndConvertsPcm()
        {
            var path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "i9-" + Guid.NewGuid().ToString("N") + ".wav");
            var tone = Tone(440, 22050, 2205);
            try
            {
                SoundUtility.SaveWav(path, tone, 22050);
                var clip = SoundUtility.ToAudioClip(System.IO.File.ReadAllBytes(path));
                var back = new float[clip.samples];
                clip.GetData(back, 0);
                Assert.Equal((22050, 1, 2205), (clip.frequency, clip.channels, clip.samples));
                Assert.Equal(tone, back, (a, b) => Math.Abs(a - b) < 1e-4f);
            }
            finally { System.IO.File.Delete(path); }
            var pcm = SoundUtility.ConvertFloatArrayToByteArray(tone, 16);
            var floats = new float[tone.Length];
            SoundUtility.ByteArrayToFloatArray(pcm, floats, 1, 16);
            Assert.Equal(tone, floats, (a, b) => Math.Abs(a - b) < 1e-4f);
            Assert.False(SoundUtility.IsSilent(tone, 0.4f));
            Assert.True(SoundUtility.IsSilent(tone, 0.6f));
        }
    }
}

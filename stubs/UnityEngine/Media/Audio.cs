// Stand-in for Unity's AudioSource, FFTWindow, AudioType and Microphone: no sound device; playback and recording advance with Time.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum FFTWindow { Rectangular, Triangle, Hamming, Hanning, Blackman, BlackmanHarris }
    public enum AudioType { UNKNOWN = 0, AIFF = 2, MPEG = 13, OGGVORBIS = 14, WAV = 20 }

    /// <summary>Plays a clip silently: the play position follows Time while playing (streamed clips are read through
    /// their reader as they play); GetSpectrumData is a real FFT of the clip's samples just before the play position.</summary>
    public class AudioSource : Behaviour
    {
        [SerializeField] AudioClip m_clip;
        [SerializeField] bool m_playOnAwake = true, m_mute, m_ignoreListenerVolume;
        [SerializeField] float m_pitch = 1f;
        bool playing, paused;
        double position;          // in sample frames
        float lastTime;
        float[] recent = new float[0];  // streamed clips: the latest samples read from the reader
        const int RecentFrames = 16384;

        public AudioClip clip { get => m_clip; set { if (!ReferenceEquals(value, m_clip)) { Stop(); recent = new float[0]; } m_clip = value; } }
        public bool playOnAwake { get => m_playOnAwake; set => m_playOnAwake = value; }
        public bool mute { get => m_mute; set => m_mute = value; }
        public bool ignoreListenerVolume { get => m_ignoreListenerVolume; set => m_ignoreListenerVolume = value; }
        public float pitch { get => m_pitch; set => m_pitch = value; }
        public bool isPlaying { get { Advance(); return playing && !paused; } }

        void OnEnable() { if (m_playOnAwake && m_clip != null) Play(); }
        void OnDisable() => Stop();

        /// <summary>Starts the clip from the beginning, or resumes it when paused.</summary>
        public void Play()
        {
            if (!isActiveAndEnabled) { Debug.LogWarning("Can not play a disabled audio source"); return; }
            if (m_clip == null) return;
            if (!(playing && paused)) position = 0;
            playing = true; paused = false; lastTime = Time.time;
        }
        public void Pause() { Advance(); paused = playing; }
        public void Stop() { playing = paused = false; position = 0; }

        void Advance()
        {
            float now = Time.time;
            if (playing && !paused && m_clip != null && m_clip.frequency > 0)
            {
                // Playback follows Time.time, so it slows or halts with Time.timeScale, whereas
                // Unity's audio runs on its own clock regardless of timeScale; a negative pitch
                // also moves the position forward at its absolute rate here, where Unity plays the
                // clip backwards.
                double target = position + (now - lastTime) * (double)m_clip.frequency * Math.Abs(m_pitch);
                if (m_clip.streamed) Pull((long)target - (long)position);
                position = target;
                if (position >= m_clip.samples) Stop();
            }
            lastTime = now;
        }
        void Pull(long frames)
        {
            int ch = m_clip.channels;
            for (long left = frames; left > 0; left -= 4096)
            {
                var buf = new float[Math.Min(left, 4096) * ch];
                m_clip.GetData(buf, 0);
                recent = recent.Concat(buf).Skip(Math.Max(0, recent.Length + buf.Length - RecentFrames * ch)).ToArray();
            }
        }

        /// <summary>Magnitude spectrum (0..Nyquist in samples.Length bins) of the 2*samples.Length frames of the channel before the play position.</summary>
        public void GetSpectrumData(float[] samples, int channel, FFTWindow window)
        {
            int n = samples.Length, m = 2 * n;
            if (n < 64 || n > 8192 || (n & (n - 1)) != 0) { Debug.LogError("GetSpectrumData: the length of samples must be a power of two between 64 and 8192"); return; }
            Array.Clear(samples, 0, n);
            Advance();
            if (!playing || m_clip == null) return;
            int ch = m_clip.channels, c = Math.Abs(channel) % ch;
            float[] src; int frames;
            if (m_clip.streamed) { src = recent; frames = recent.Length / ch; }
            else
            {
                long p = (long)position, start = Math.Max(0, p - m);
                frames = (int)(p - start);
                src = new float[frames * ch];
                if (frames > 0) m_clip.GetData(src, (int)start);
            }
            double[] re = new double[m], im = new double[m];
            double wsum = 0;
            for (int i = 0; i < m; i++)
            {
                double w = Window(window, i, m);
                wsum += w;
                int f = frames - m + i;
                if (f >= 0) re[i] = w * src[f * ch + c];
            }
            Fft(re, im);
            for (int k = 0; k < n; k++) samples[k] = (float)(2 * Math.Sqrt(re[k] * re[k] + im[k] * im[k]) / wsum);
        }

        static double Window(FFTWindow w, int i, int m)
        {
            double x = 2 * Math.PI * i / (m - 1);
            switch (w)
            {
                case FFTWindow.Triangle: return 1 - Math.Abs(2.0 * i / (m - 1) - 1);
                case FFTWindow.Hamming: return 0.54 - 0.46 * Math.Cos(x);
                case FFTWindow.Hanning: return 0.5 - 0.5 * Math.Cos(x);
                case FFTWindow.Blackman: return 0.42 - 0.5 * Math.Cos(x) + 0.08 * Math.Cos(2 * x);
                case FFTWindow.BlackmanHarris: return 0.35875 - 0.48829 * Math.Cos(x) + 0.14128 * Math.Cos(2 * x) - 0.01168 * Math.Cos(3 * x);
                default: return 1;
            }
        }
        /// <summary>In-place radix-2 FFT.</summary>
        static void Fft(double[] re, double[] im)
        {
            int n = re.Length;
            for (int i = 1, j = 0; i < n; i++)
            {
                int bit = n >> 1;
                for (; (j & bit) != 0; bit >>= 1) j ^= bit;
                j ^= bit;
                if (i < j) { (re[i], re[j]) = (re[j], re[i]); (im[i], im[j]) = (im[j], im[i]); }
            }
            for (int len = 2; len <= n; len <<= 1)
                for (int k = 0; k < len / 2; k++)
                {
                    double a = -2 * Math.PI * k / len, wr = Math.Cos(a), wi = Math.Sin(a);
                    for (int i = k; i < n; i += len)
                    {
                        int b = i + len / 2;
                        double xr = re[b] * wr - im[b] * wi, xi = re[b] * wi + im[b] * wr;
                        re[b] = re[i] - xr; im[b] = im[i] - xi; re[i] += xr; im[i] += xi;
                    }
                }
        }
    }

    /// <summary>One device, "StandIn Microphone", that "records" a 440 Hz tone of amplitude 0.3 into the clip as Time advances.</summary>
    public static class Microphone
    {
        const string Device = "StandIn Microphone";
        class Recording { public AudioClip clip; public bool loop, active = true; public float start; public long written; }
        static readonly Dictionary<string, Recording> recordings = new Dictionary<string, Recording>();
        static string Key(string device) => string.IsNullOrEmpty(device) ? Device : device;

        public static string[] devices => new[] { Device };

        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            if (Key(deviceName) != Device) { Debug.LogError("Starting Microphone failed: no device named " + deviceName); return null; }
            End(deviceName);
            var r = new Recording { clip = AudioClip.Create("Microphone", lengthSec * frequency, 1, frequency, false), loop = loop, start = Time.time };
            // Samples are written only when the clip is read or the Microphone is queried,
            // catching up to the current Time in one go, whereas Unity fills the clip from the
            // input device continuously while recording.
            r.clip.beforeRead = () => Record(r);
            recordings[Device] = r;
            return r.clip;
        }
        static void Record(Recording r)
        {
            if (!r.active) return;
            int len = r.clip.samples, f = r.clip.frequency;
            long target = (long)((Time.time - r.start) * (double)f);
            if (!r.loop) target = Math.Min(target, len);
            for (long s = Math.Max(r.written, target - len); s < target; s++) r.clip.data[s % len] = 0.3f * (float)Math.Sin(2 * Math.PI * 440 * s / f);
            r.written = Math.Max(r.written, target);
            if (!r.loop && r.written >= len) { r.active = false; recordings.Remove(Device); }
        }
        static Recording Find(string device)
        {
            if (!recordings.TryGetValue(Key(device), out var r)) return null;
            Record(r);
            return r.active ? r : null;
        }
        /// <summary>The sample the recording has reached (0 when not recording).</summary>
        public static int GetPosition(string deviceName) => Find(deviceName) is Recording r ? (int)(r.written % r.clip.samples) : 0;
        public static bool IsRecording(string deviceName) => Find(deviceName) != null;
        public static void End(string deviceName)
        {
            if (Find(deviceName) is Recording r) { r.active = false; recordings.Remove(Key(deviceName)); }
        }
    }
}

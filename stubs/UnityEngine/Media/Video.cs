// Stand-in for Unity's VideoPlayer and VideoClip: no decoding; the player keeps its source and target and a playing state,
// and is prepared when it plays a clip or a URL whose MP4 movie header gives the length.
namespace UnityEngine.Video
{
    /// <summary>A video asset (engine data): only its length is read.</summary>
    public class VideoClip : Object
    {
        public double length { get; internal set; }
    }

    public class VideoPlayer : Behaviour
    {
        [SerializeField] string m_url;
        [SerializeField] VideoClip m_clip;
        [SerializeField] RenderTexture m_targetTexture;

        /// <summary>As in Unity, a URL source leaves clip null.</summary>
        public string url { get => m_url; set => m_url = value; }
        public VideoClip clip { get => m_clip; set => m_clip = value; }
        public RenderTexture targetTexture { get => m_targetTexture; set => m_targetTexture = value; }
        public bool isPlaying { get; private set; }
        public bool isPrepared { get; private set; }
        /// <summary>Length in seconds of the clip, or of the URL's video once prepared.</summary>
        public double length { get; private set; }

        public void Play()
        {
            if (string.IsNullOrEmpty(m_url) && m_clip == null) { Debug.LogWarning("VideoPlayer cannot play: no url or clip set"); return; }
            isPlaying = true;
            length = m_clip != null ? m_clip.length : Mp4Length(m_url);
            // Prepared at once here; Unity prepares a source over later frames, so its isPrepared
            // is still false just after Play.
            isPrepared = m_clip != null || length > 0;
        }
        public void Pause() => isPlaying = false;
        public void Stop() => isPlaying = isPrepared = false;

        // The duration / timescale of the file's 'mvhd' box (version 0 or 1); 0 when the URL is no readable MP4.
        static double Mp4Length(string url)
        {
            string path = url.StartsWith("file://") ? new System.Uri(url).LocalPath : url;
            if (!System.IO.File.Exists(path)) return 0;
            byte[] b = System.IO.File.ReadAllBytes(path);
            ulong Read(int at, int n) { ulong v = 0; for (int k = 0; k < n; k++) v = v << 8 | b[at + k]; return v; }
            for (int i = 4; i + 36 <= b.Length; i++)
                if (b[i] == 'm' && b[i + 1] == 'v' && b[i + 2] == 'h' && b[i + 3] == 'd')
                {
                    bool v1 = b[i + 4] == 1;
                    ulong scale = Read(i + (v1 ? 24 : 16), 4), duration = Read(i + (v1 ? 28 : 20), v1 ? 8 : 4);
                    return scale > 0 ? (double)duration / scale : 0;
                }
            return 0;
        }
        void OnDisable() => Stop();
    }
}

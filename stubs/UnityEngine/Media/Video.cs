// Stand-in for Unity's VideoPlayer and VideoClip: no decoding; the player keeps its source and target and a playing state.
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

        public void Play()
        {
            if (string.IsNullOrEmpty(m_url) && m_clip == null) { Debug.LogWarning("VideoPlayer cannot play: no url or clip set"); return; }
            isPlaying = true;
        }
        public void Pause() => isPlaying = false;
        public void Stop() => isPlaying = false;
        void OnDisable() => Stop();
    }
}

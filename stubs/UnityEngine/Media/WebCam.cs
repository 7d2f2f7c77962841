// Stand-in for Unity's WebCamTexture and WebCamDevice: one device, "StandIn Camera" (tests can unplug it), whose frames are a pattern of its own making.
namespace UnityEngine
{
    public struct WebCamDevice
    {
        public string name { get; internal set; }
        public bool isFrontFacing { get; internal set; }
    }

    /// <summary>16x16 until its first frame arrives (the engine frame after the first Play), then 640x480 frames: a colour gradient
    /// crossed by a white bar that moves 8 pixels each engine frame.</summary>
    public class WebCamTexture : Texture
    {
        const string StandIn = "StandIn Camera";
        readonly string device;
        bool playing;
        Color[] frame;
        int frameNumber = -1;
        int firstFrame = int.MaxValue;

        /// <summary>Set by tests: false unplugs the camera, so devices is empty and Play finds nothing to start.</summary>
        public static bool plugged = true;
        public static WebCamDevice[] devices => plugged ? new[] { new WebCamDevice { name = StandIn } } : new WebCamDevice[0];
        public WebCamTexture() : this("") { }
        public WebCamTexture(string deviceName) { device = deviceName ?? ""; }
        public override int width { get => Time.frameCount >= firstFrame ? 640 : 16; set { } }
        public override int height { get => Time.frameCount >= firstFrame ? 480 : 16; set { } }

        public bool isPlaying => playing;
        /// <summary>
        /// Always 0 here; on mobile devices Unity reports the angle the camera image must be turned
        /// by, such as 90.
        /// </summary>
        public int videoRotationAngle => 0;
        public void Play()
        {
            if (!plugged || device != "" && device != StandIn) { Debug.LogError("Could not find a webcam device named '" + device + "'"); return; }
            playing = true; firstFrame = System.Math.Min(firstFrame, Time.frameCount + 1);
        }
        public void Stop() => playing = false;

        /// <summary>The current frame, rows bottom-up; a new frame each engine frame while playing.</summary>
        public Color[] GetPixels()
        {
            if (frame == null || frame.Length != width * height || (playing && frameNumber != Time.frameCount))
            {
                frameNumber = Time.frameCount;
                frame = new Color[width * height];
                int bar = frameNumber * 8 % width;
                for (int y = 0; y < height; y++)
                    for (int x = 0; x < width; x++)
                        frame[y * width + x] = !playing ? new Color(0f, 0f, 0f, 1f) : (x - bar + width) % width < 16 ? Color.white
                            : new Color((float)x / width, (float)y / height, 0.5f + 0.5f * (float)System.Math.Sin(frameNumber * 0.1), 1f);
            }
            return (Color[])frame.Clone();
        }
    }
}

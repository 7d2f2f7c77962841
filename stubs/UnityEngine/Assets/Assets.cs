// Stand-in for Unity's asset types: textures (real PNG/JPEG decoding), audio clips (samples in memory), text assets, asset bundles.
using System;
using System.IO;
using System.Linq;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, BGRA32 = 14 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    /// <summary>Pixels kept in memory, rows bottom-up as in Unity.</summary>
    public class Texture2D : Texture
    {
        internal Color[] pixels;
        public TextureFormat format { get; private set; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width; this.height = height; format = textureFormat;
            pixels = Enumerable.Repeat(new Color(1f, 1f, 1f, 1f), width * height).ToArray();
        }
        static Texture2D white;
        public static Texture2D whiteTexture => white ?? (white = new Texture2D(4, 4) { name = "UnityWhite" });

        /// <summary>
        /// Coordinates out of range are always clamped here, whatever wrapMode says. Unity clamps
        /// or repeats them according to the texture's wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) => pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = c; }
        public Color[] GetPixels() => (Color[])pixels.Clone();
        public void SetPixels(Color[] colors)
        {
            if (colors.Length != pixels.Length) throw new ArgumentException($"Texture2D.SetPixels: size of data ({colors.Length}) does not match the texture ({width}x{height})");
            Array.Copy(colors, pixels, colors.Length);
        }
        /// <summary>Copies the rect of the screen (or active render target) here: nothing is rendered, so it reads as opaque black.</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++) SetPixel(destX + x, destY + y, new Color(0f, 0f, 0f, 1f));
        }
        public void Apply() { }
        /// <summary>
        /// Nothing is uploaded or released. With makeNoLongerReadable true the pixels stay readable
        /// here, whereas Unity then refuses further script reads of the texture's pixels.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }
        public bool Reinitialize(int w, int h) { width = w; height = h; pixels = new Color[w * h]; return true; }

        /// <summary>Decodes PNG or JPEG bytes into this texture, resizing it.</summary>
        public bool LoadImage(byte[] data)
        {
            try
            {
                var img = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
                // Only the size changes here: format keeps its old value. Unity switches the
                // texture's format to match the decoded image, for example RGB24 for JPEG.
                Reinitialize(img.Width, img.Height);
                for (int y = 0; y < height; y++)
                    for (int x = 0; x < width; x++)
                    {
                        int i = ((height - 1 - y) * width + x) * 4;
                        pixels[y * width + x] = new Color(img.Data[i] / 255f, img.Data[i + 1] / 255f, img.Data[i + 2] / 255f, img.Data[i + 3] / 255f);
                    }
                return true;
            }
            catch (Exception) { return false; }
        }
        public byte[] EncodeToPNG()
        {
            var data = new byte[width * height * 4];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    var c = pixels[(height - 1 - y) * width + x];
                    int i = (y * width + x) * 4;
                    data[i] = To8(c.r); data[i + 1] = To8(c.g); data[i + 2] = To8(c.b); data[i + 3] = To8(c.a);
                }
            using (var ms = new MemoryStream())
            {
                new ImageWriter().WritePng(data, width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms);
                return ms.ToArray();
            }
        }
        static byte To8(float v) => (byte)Mathf.RoundToInt(Mathf.Clamp01(v) * 255f);
    }

    /// <summary>Samples kept in memory; a streamed clip asks its reader callback for samples.</summary>
    public class AudioClip : Object
    {
        public delegate void PCMReaderCallback(float[] data);
        public delegate void PCMSetPositionCallback(int position);
        internal float[] data;
        PCMReaderCallback reader;
        internal bool streamed;          // read through its reader as it plays; keeps no samples
        internal Action beforeRead;      // brings a microphone clip up to date before its samples are read
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency == 0 ? 0 : (float)samples / frequency;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => Create(name, lengthSamples, channels, frequency, stream, null);
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback, PCMSetPositionCallback pcmsetpositioncallback = null)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0) throw new ArgumentException("AudioClip.Create: length, channels and frequency must be positive");
            bool streamed = stream && pcmreadercallback != null;
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[streamed ? 0 : lengthSamples * channels], reader = pcmreadercallback, streamed = streamed };
        }
        /// <summary>Copies samples from offsetSamples on (wrapping around the clip, as Unity does).</summary>
        public bool GetData(float[] buffer, int offsetSamples)
        {
            beforeRead?.Invoke();
            // With a reader set, the buffer goes to the reader and offsetSamples is ignored,
            // whether or not the clip is streamed. Unity instead fills a non-streamed clip once
            // through its reader when the clip is created.
            if (reader != null) { reader(buffer); return true; }
            for (int i = 0; i < buffer.Length && data.Length > 0; i++) buffer[i] = data[(offsetSamples * channels + i) % data.Length];
            return true;
        }
        public bool SetData(float[] buffer, int offsetSamples)
        {
            for (int i = 0; i < buffer.Length && data.Length > 0; i++) data[(offsetSamples * channels + i) % data.Length] = buffer[i];
            return true;
        }
    }

    public class TextAsset : Object
    {
        readonly byte[] _bytes;
        public TextAsset() : this("") { }
        public TextAsset(string text) { _bytes = System.Text.Encoding.UTF8.GetBytes(text); }
        public TextAsset(byte[] bytes) { _bytes = bytes; }
        public string text => System.Text.Encoding.UTF8.GetString(_bytes);
        public byte[] bytes => _bytes;
    }
}

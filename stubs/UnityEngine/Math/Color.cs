// Stand-in for Unity's Color value type and its Gradient (with GradientColorKey/GradientAlphaKey).
using System;

namespace UnityEngine
{
    [Serializable]
    public struct Color : IEquatable<Color>
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color red => new Color(1f, 0f, 0f, 1f);
        public static Color green => new Color(0f, 1f, 0f, 1f);
        public static Color blue => new Color(0f, 0f, 1f, 1f);
        public static bool operator ==(Color x, Color y) => new Vector4(x.r, x.g, x.b, x.a) == new Vector4(y.r, y.g, y.b, y.a);
        public static bool operator !=(Color x, Color y) => !(x == y);
        public bool Equals(Color o) => r.Equals(o.r) && g.Equals(o.g) && b.Equals(o.b) && a.Equals(o.a);
        public override bool Equals(object o) => o is Color c && Equals(c);
        public override int GetHashCode() => HashCode.Combine(r, g, b, a);
        public override string ToString() =>
            $"RGBA({MathText.F(r, "F3")}, {MathText.F(g, "F3")}, {MathText.F(b, "F3")}, {MathText.F(a, "F3")})";
    }

    [Serializable]
    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    [Serializable]
    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    /// <summary>Colour and alpha keys blended linearly (Unity's Blend mode); a new one is white throughout.</summary>
    [Serializable]
    public class Gradient
    {
        /// <summary>
        /// These are public arrays here, so changing an element of colorKeys or alphaKeys changes
        /// the gradient at once. Unity's colorKeys and alphaKeys hand out copies, and a change
        /// counts only once the array is assigned back.
        /// </summary>
        public GradientColorKey[] colorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        public GradientAlphaKey[] alphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public Color Evaluate(float time)
        {
            Color c = Color.white;
            if (colorKeys != null && colorKeys.Length > 0)
            {
                var k = (GradientColorKey[])colorKeys.Clone();
                Array.Sort(k, (p, q) => p.time.CompareTo(q.time));
                int i = Segment(Array.ConvertAll(k, e => e.time), time, out float t);
                Color x = k[i].color, y = k[Math.Min(i + 1, k.Length - 1)].color;
                c = new Color(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t);
            }
            if (alphaKeys != null && alphaKeys.Length > 0)
            {
                var k = (GradientAlphaKey[])alphaKeys.Clone();
                Array.Sort(k, (p, q) => p.time.CompareTo(q.time));
                int i = Segment(Array.ConvertAll(k, e => e.time), time, out float t);
                c.a = k[i].alpha + (k[Math.Min(i + 1, k.Length - 1)].alpha - k[i].alpha) * t;
            }
            return c;
        }

        // Index of the key that starts the segment holding time, and the 0..1 position in it.
        static int Segment(float[] times, float time, out float t)
        {
            t = 0f;
            if (time <= times[0]) return 0;
            for (int i = 0; i < times.Length - 1; i++)
                if (time < times[i + 1])
                {
                    float span = times[i + 1] - times[i];
                    t = span > 0f ? (time - times[i]) / span : 0f;
                    return i;
                }
            return times.Length - 1;
        }
    }
}

// Stand-in for Demigiant's DOTween (and DOTween Pro's DOTweenPath): tweens and sequences run on the engine loop by a hidden [DOTween] host.
using System;
using System.Collections.Generic;
using UnityEngine;
using DG.Tweening.Plugins.Core.PathCore;

namespace DG.Tweening
{
    public delegate void TweenCallback();

    /// <summary>An animation advanced each frame: it reads its start value when it starts, reaches its end value after its duration,
    /// raises onComplete, then kills itself. It stops silently when its target is destroyed.</summary>
    public abstract class Tween
    {
        public TweenCallback onComplete;
        internal object target;
        internal float duration, elapsed;
        internal bool started, killed;
        internal abstract void Begin();
        internal abstract void Goto(float time);

        /// <summary>Advances by dt seconds; true once the tween is over (completed or killed).</summary>
        internal bool Step(float dt)
        {
            if (killed) return true;
            if (target is UnityEngine.Object o && o == null) { killed = true; return true; }
            if (!started) { started = true; Begin(); }
            elapsed = Math.Min(elapsed + dt, duration);
            Goto(elapsed);
            if (killed) return true;
            if (elapsed < duration) return false;
            killed = true;
            onComplete?.Invoke();
            return true;
        }
    }

    /// <summary>A tween of one value; eased with DOTween's default ease (OutQuad).</summary>
    public class Tweener : Tween
    {
        readonly Func<Action<float>> starter;
        Action<float> set;
        /// <param name="starter">Reads the start value and returns the setter for an eased position 0..1 (1 = exactly the end value).</param>
        internal Tweener(object target, float duration, Func<Action<float>> starter)
        {
            this.target = target; this.duration = Math.Max(0f, duration); this.starter = starter;
            DOTween.Add(this);
        }
        internal override void Begin() => set = starter();
        internal override void Goto(float time)
        {
            float k = duration <= 0f || time >= duration ? 1f : time / duration;
            set(k >= 1f ? 1f : k * (2f - k));
        }
        internal static float Lerp(float a, float b, float k) => k >= 1f ? b : a + (b - a) * k;
        internal static Vector3 Lerp(Vector3 a, Vector3 b, float k) => k >= 1f ? b : Vector3.Lerp(a, b, k);
    }

    /// <summary>Plays its tweens on one timeline (linear); the tweens it holds leave the root list and start when the sequence reaches them.</summary>
    public sealed class Sequence : Tween
    {
        readonly List<Tween> children = new List<Tween>();
        internal Sequence() { DOTween.Add(this); }
        /// <summary>Inserts the tween at the position of the last appended one (the start: nothing is appended).</summary>
        public Sequence Join(Tween t)
        {
            DOTween.Remove(t);
            children.Add(t);
            duration = Math.Max(duration, t.duration);
            return this;
        }
        internal override void Begin() { }
        internal override void Goto(float time)
        {
            foreach (var c in children.ToArray()) if (!c.killed) c.Step(time - c.elapsed);
        }
    }

    public static class DOTween
    {
        static readonly List<Tween> tweens = new List<Tween>();
        static GameObject host;

        public static Sequence Sequence() => new Sequence();

        internal static void Add(Tween t)
        {
            if (host == null)
            {
                host = new GameObject("[DOTween]") { hideFlags = HideFlags.HideAndDontSave };
                host.AddComponent<Host>();
                UnityEngine.Object.DontDestroyOnLoad(host);
            }
            tweens.Add(t);
        }
        internal static void Remove(Tween t) => tweens.Remove(t);
        /// <summary>Kills the root tweens of the target (completing them first when asked); returns how many.</summary>
        internal static int Kill(object target, bool complete)
        {
            int n = 0;
            foreach (var t in tweens.ToArray())
                if (!t.killed && ReferenceEquals(t.target, target)) { if (complete) t.Step(float.MaxValue); t.killed = true; n++; }
            return n;
        }

        /// <summary>The hidden host: advances every root tween by Time.deltaTime each frame.</summary>
        sealed class Host : MonoBehaviour
        {
            void Update()
            {
                float dt = Time.deltaTime;
                foreach (var t in tweens.ToArray()) if (t.Step(dt)) tweens.Remove(t);
            }
        }
    }

    public static class TweenSettingsExtensions
    {
        public static T SetTarget<T>(this T t, object target) where T : Tween { t.target = target; return t; }
        public static T OnComplete<T>(this T t, TweenCallback action) where T : Tween { t.onComplete = action; return t; }
    }

    public enum PathType { Linear }
    public enum PathMode { Full3D }

    public static class ShortcutExtensions
    {
        public static int DOKill(this Component target, bool complete = false) => DOTween.Kill(target, complete);
        public static Tweener DOMove(this Transform target, Vector3 endValue, float duration) =>
            new Tweener(target, duration, () => { var from = target.position; return k => target.position = Tweener.Lerp(from, endValue, k); });
        public static Tweener DOLocalMove(this Transform target, Vector3 endValue, float duration) =>
            new Tweener(target, duration, () => { var from = target.localPosition; return k => target.localPosition = Tweener.Lerp(from, endValue, k); });
        public static Tweener DOScale(this Transform target, Vector3 endValue, float duration) =>
            new Tweener(target, duration, () => { var from = target.localScale; return k => target.localScale = Tweener.Lerp(from, endValue, k); });
        public static Tweener DORotateQuaternion(this Transform target, Quaternion endValue, float duration) =>
            new Tweener(target, duration, () => { var from = target.rotation; return k => target.rotation = k >= 1f ? endValue : Quaternion.Slerp(from, endValue, k); });
        /// <summary>Moves the local position along the path, from where the target is when the tween starts, at constant speed.</summary>
        public static Tweener DOLocalPath(this Transform target, Path path, float duration, PathMode pathMode = PathMode.Full3D) =>
            new Tweener(target, duration, () => { var at = path.From(target.localPosition); return k => target.localPosition = at(k); });
    }

    /// <summary>DOTween Pro's path component, kept as data: its waypoints and duration.</summary>
    public class DOTweenPath : MonoBehaviour
    {
        /// <summary>
        /// Unlike DOTween Pro's DOTweenPath, which builds and by default plays its path tween
        /// itself, this stub never creates a tween, so nothing moves unless code reads wps and
        /// duration and tweens them.
        /// </summary>
        public float duration = 1f;
        public List<Vector3> wps = new List<Vector3>();
    }
}

namespace DG.Tweening.Plugins.Core.PathCore
{
    /// <summary>A linear path through waypoints.</summary>
    public class Path
    {
        readonly Vector3[] wps;
        public Path(PathType type, Vector3[] waypoints, int subdivisionsXSegment, Color? gizmoColor = null) { wps = (Vector3[])waypoints.Clone(); }

        /// <summary>The point at fraction k (0..1) of the length of start → waypoints.</summary>
        internal Func<float, Vector3> From(Vector3 start)
        {
            var pts = new List<Vector3> { start };
            pts.AddRange(wps);
            var cum = new float[pts.Count];
            for (int i = 1; i < pts.Count; i++) cum[i] = cum[i - 1] + Vector3.Distance(pts[i - 1], pts[i]);
            float total = cum[cum.Length - 1];
            return k =>
            {
                if (k >= 1f || total <= 0f) return pts[pts.Count - 1];
                float d = Math.Max(0f, k) * total;
                int i = 1;
                while (i < pts.Count - 1 && cum[i] < d) i++;
                float seg = cum[i] - cum[i - 1];
                return seg <= 0f ? pts[i] : Vector3.Lerp(pts[i - 1], pts[i], (d - cum[i - 1]) / seg);
            };
        }
    }
}

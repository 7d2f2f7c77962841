// The engine stand-in's one API of its own: runs Unity's frame loop (Start, Update, coroutines, LateUpdate, destroys).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static class EngineLoop
    {
        static readonly List<GameObject> gameObjects = new List<GameObject>();
        static readonly List<Routine> routines = new List<Routine>();
        static readonly List<(float time, Action action)> scheduled = new List<(float, Action)>();
        static readonly List<Object> destroyQueue = new List<Object>();
        static readonly Dictionary<(Type, string), MethodInfo> methodCache = new Dictionary<(Type, string), MethodInfo>();
        internal static readonly Stopwatch clock = Stopwatch.StartNew();
        /// <summary>The shortest real time a frame takes, so background threads and timers move on between frames.</summary>
        public static float minFrameSeconds = 0.005f;

        /// <summary>Runs one frame.</summary>
        public static void Step()
        {
            float start = (float)clock.Elapsed.TotalSeconds;
            Time.BeginFrame();
            Input.BeginFrame();
            var behaviours = Live().ToList();
            foreach (var b in behaviours) if (!b.started && b.isActiveAndEnabled) { b.started = true; var r = Call(b, "Start"); if (r is IEnumerator e) b.StartCoroutine(e); }
            // Physics is stepped once a frame by the frame's delta time, and FixedUpdate is never
            // called. Unity runs FixedUpdate and physics on a fixed timestep, zero or more times
            // before each Update.
            Physics.Simulate(Time.deltaTime);
            foreach (var b in behaviours) if (b.started && b.isActiveAndEnabled) Call(b, "Update");
            RunScheduled();
            // A coroutine started during Start or Update that yields null is ready again at once,
            // so it resumes here later in the same frame. Unity resumes such a coroutine on the
            // next frame.
            RunRoutines(false);
            foreach (var b in behaviours) if (b.started && b.isActiveAndEnabled) Call(b, "LateUpdate");
            RunRoutines(true);
            // Queued destroys run after the end-of-frame coroutines, so those coroutines still see
            // the objects. Unity finishes delayed destroys before rendering, which is ahead of
            // WaitForEndOfFrame.
            foreach (var o in destroyQueue.ToArray()) DestroyNow(o);
            destroyQueue.Clear();
            float left = minFrameSeconds - ((float)clock.Elapsed.TotalSeconds - start);
            if (left > 0) Thread.Sleep(TimeSpan.FromSeconds(left));
        }
        /// <summary>Runs the given number of frames.</summary>
        public static void Run(int frames) { for (int i = 0; i < frames; i++) Step(); }
        /// <summary>Runs frames until done() is true or the seconds have passed; returns done().</summary>
        public static bool RunUntil(Func<bool> done, float seconds)
        {
            var sw = Stopwatch.StartNew();
            while (!done())
            {
                if (sw.Elapsed.TotalSeconds > seconds) return false;
                Step();
            }
            return true;
        }

        static IEnumerable<MonoBehaviour> Live() => gameObjects.ToArray().Where(g => !g.destroyed).SelectMany(g => g.components.OfType<MonoBehaviour>().ToArray());
        internal static void Register(GameObject go) => gameObjects.Add(go);
        internal static IEnumerable<GameObject> AllGameObjects() => gameObjects.Where(g => !g.destroyed).ToArray();

        /// <summary>Calls a magic method found by reflection on the concrete type (private ones too); returns its result.</summary>
        internal static object Call(Behaviour b, string name)
        {
            var m = FindMethod(b.GetType(), name);
            if (m == null) return null;
            try { return m.Invoke(b, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); return null; }
        }
        static MethodInfo FindMethod(Type type, string name)
        {
            lock (methodCache)
            {
                if (methodCache.TryGetValue((type, name), out var m)) return m;
                for (var t = type; t != null && m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                return methodCache[(type, name)] = m;
            }
        }
        internal static void Broadcast(GameObject go, string name)
        {
            foreach (var b in go.components.OfType<Behaviour>().ToArray()) if (b.isActiveAndEnabled) Call(b, name);
        }

        internal static void QueueDestroy(Object o) { if (!destroyQueue.Contains(o)) destroyQueue.Add(o); }
        internal static void DestroyNow(Object o)
        {
            if (ReferenceEquals(o, null) || o.destroyed) return;
            if (o is GameObject go)
            {
                foreach (var child in go.transform.children.ToArray()) DestroyNow(child.gameObject);
                foreach (var c in go.components.ToArray()) if (!(c is Transform)) DestroyNow(c);
                go.transform.SetParentSilently(null);
                go.destroyed = go.transform.destroyed = true;
                gameObjects.Remove(go);
            }
            else if (o is Transform t) DestroyNow(t.gameObject);
            else if (o is Component c)
            {
                if (c is Behaviour b)
                {
                    if (b.onEnabled) { b.onEnabled = false; Call(b, "OnDisable"); }
                    if (b.awoken) Call(b, "OnDestroy");
                    if (b is MonoBehaviour mb) StopAllCoroutines(mb);
                }
                c.destroyed = true;
                c.gameObject?.components.Remove(c);
            }
            else o.destroyed = true;
        }

        internal static void Schedule(float time, Action action) => scheduled.Add((time, action));
        static void RunScheduled()
        {
            var due = scheduled.Where(s => s.time <= Time.time).ToList();
            foreach (var s in due) { scheduled.Remove(s); s.action(); }
        }

        // ---- coroutines ----
        class Routine
        {
            public MonoBehaviour owner;
            public Coroutine handle;
            public Stack<IEnumerator> stack = new Stack<IEnumerator>();
            public object waitingOn;
            public bool endOfFrame, done;
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var r = new Routine { owner = owner, handle = new Coroutine { routine = routine } };
            r.stack.Push(routine);
            routines.Add(r);
            Advance(r);
            return r.handle;
        }
        internal static void StopCoroutine(MonoBehaviour owner, Coroutine c) => Stop(r => r.handle == c);
        internal static void StopCoroutine(MonoBehaviour owner, IEnumerator e) => Stop(r => r.owner == owner && r.handle.routine == e);
        internal static void StopAllCoroutines(MonoBehaviour owner) => Stop(r => ReferenceEquals(r.owner, owner));
        static void Stop(Func<Routine, bool> match)
        {
            foreach (var r in routines.Where(match).ToArray()) { r.done = true; r.handle.isDone = true; routines.Remove(r); }
        }

        static void RunRoutines(bool endOfFrame)
        {
            foreach (var r in routines.ToArray())
                if (!r.done && r.endOfFrame == endOfFrame && Ready(r)) Advance(r);
        }
        static bool Ready(Routine r)
        {
            switch (r.waitingOn)
            {
                case null: return true;
                case WaitForSeconds w: return Time.time >= w.until;
                case CustomYieldInstruction c: return !c.keepWaiting;
                case Coroutine c: return c.isDone;
                case AsyncOperation a: return a.isDone;
                default: return true;
            }
        }
        /// <summary>Runs the routine until its next yield that waits.</summary>
        static void Advance(Routine r)
        {
            r.waitingOn = null; r.endOfFrame = false;
            while (r.stack.Count > 0)
            {
                if (r.owner == null) { Finish(r); return; }
                var top = r.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Finish(r); return; }
                if (r.done) return;
                if (!more) { r.stack.Pop(); continue; }
                var y = top.Current;
                switch (y)
                {
                    case CustomYieldInstruction c when !c.keepWaiting: continue;
                    case CustomYieldInstruction _: break;
                    case IEnumerator nested: r.stack.Push(nested); continue;
                    case WaitForSeconds w: w.until = Time.time + w.seconds; break;
                    case WaitForEndOfFrame _: r.endOfFrame = true; break;
                    case Coroutine c when c.isDone: continue;
                    case AsyncOperation a when a.isDone: continue;
                }
                r.waitingOn = y is WaitForEndOfFrame ? null : y;
                return;
            }
            Finish(r);
        }
        static void Finish(Routine r) { r.done = true; r.handle.isDone = true; routines.Remove(r); }
    }

    public class YieldInstruction { }
    public sealed class Coroutine : YieldInstruction { internal IEnumerator routine; internal bool isDone; }
    public sealed class WaitForSeconds : YieldInstruction { internal float seconds, until; public WaitForSeconds(float seconds) { this.seconds = seconds; } }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }
    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => !predicate();
    }
    /// <summary>An operation that finishes later (web requests, scene and bundle loads); a coroutine can yield it.</summary>
    public class AsyncOperation : YieldInstruction
    {
        bool _isDone;
        Action<AsyncOperation> onCompleted;
        public virtual bool isDone { get => _isDone; protected internal set { _isDone = value; if (value) onCompleted?.Invoke(this); } }
        public virtual float progress => isDone ? 1f : 0f;
        /// <summary>As in Unity, a handler added after the operation completed runs at once.</summary>
        public event Action<AsyncOperation> completed { add { if (_isDone) value?.Invoke(this); else onCompleted += value; } remove => onCompleted -= value; }
    }
}

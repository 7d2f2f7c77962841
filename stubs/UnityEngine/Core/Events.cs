// Stand-in for Unity's UnityEvent family with persistent (scene-wired) listeners, and the editor's UnityEventTools.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);
    public delegate void UnityAction<T0, T1, T2, T3>(T0 arg0, T1 arg1, T2 arg2, T3 arg3);

    public enum PersistentListenerMode { EventDefined, Void, Object, Int, Float, String, Bool }
    public enum UnityEventCallState { Off, EditorAndRuntime, RuntimeOnly }

    /// <summary>A listener wired in the scene: target object, method and, for the fixed-argument modes, its argument.</summary>
    internal class PersistentCall
    {
        public Object target;
        public MethodInfo method;
        public PersistentListenerMode mode;
        public object argument;
        public UnityEventCallState state = UnityEventCallState.RuntimeOnly;
    }

    [Serializable]
    public abstract class UnityEventBase
    {
        internal List<PersistentCall> persistentCalls = new List<PersistentCall>();
        protected List<Delegate> listeners = new List<Delegate>();

        public int GetPersistentEventCount() => persistentCalls.Count;
        public Object GetPersistentTarget(int index) => persistentCalls[index].target;
        public string GetPersistentMethodName(int index) => persistentCalls[index].method.Name;
        public void SetPersistentListenerState(int index, UnityEventCallState state) => persistentCalls[index].state = state;
        public void RemoveAllListeners() => listeners.Clear();

        internal void AddPersistent(Delegate call, PersistentListenerMode mode, object argument)
        {
            if (!(call.Target is Object target)) throw new ArgumentException("A persistent listener's target must be a UnityEngine.Object");
            persistentCalls.Add(new PersistentCall { target = target, method = call.Method, mode = mode, argument = argument });
        }

        /// <summary>Calls the persistent listeners, then the runtime ones.</summary>
        protected void InvokeAll(params object[] args)
        {
            foreach (var p in persistentCalls.ToArray())
            {
                // Calls set to Off are skipped, but this stub treats RuntimeOnly and
                // EditorAndRuntime alike and has no play-mode check; Unity skips RuntimeOnly calls
                // when the editor is not playing.
                if (p.state == UnityEventCallState.Off || p.target == null) continue;
                var pass = p.mode == PersistentListenerMode.EventDefined ? args : p.mode == PersistentListenerMode.Void ? new object[0] : new[] { p.argument };
                try { p.method.Invoke(p.target, pass); }
                catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
            }
            foreach (var d in listeners.ToArray())
            {
                try { d.DynamicInvoke(args); }
                catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
            }
        }

        internal UnityEventBase CloneFor(Dictionary<Object, Object> map)
        {
            var c = (UnityEventBase)MemberwiseClone();
            c.listeners = new List<Delegate>();
            c.persistentCalls = persistentCalls.Select(p => new PersistentCall
            {
                target = p.target != null && map.TryGetValue(p.target, out var n) ? n : p.target,
                method = p.method, mode = p.mode, argument = p.argument is Object o && map.TryGetValue(o, out var na) ? na : p.argument, state = p.state
            }).ToList();
            return c;
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => listeners.Add(call);
        /// <summary>
        /// List.Remove drops only the first registration equal to the delegate, so a listener added
        /// twice still runs once more; Unity's RemoveListener removes every registration with the
        /// same target and method.
        /// </summary>
        public void RemoveListener(UnityAction call) => listeners.Remove(call);
        public void Invoke() => InvokeAll();
    }
    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => listeners.Add(call);
        public void RemoveListener(UnityAction<T0> call) => listeners.Remove(call);
        public void Invoke(T0 arg0) => InvokeAll(arg0);
    }
    [Serializable]
    public class UnityEvent<T0, T1> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1> call) => listeners.Add(call);
        public void RemoveListener(UnityAction<T0, T1> call) => listeners.Remove(call);
        public void Invoke(T0 arg0, T1 arg1) => InvokeAll(arg0, arg1);
    }
    [Serializable]
    public class UnityEvent<T0, T1, T2> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1, T2> call) => listeners.Add(call);
        public void RemoveListener(UnityAction<T0, T1, T2> call) => listeners.Remove(call);
        public void Invoke(T0 arg0, T1 arg1, T2 arg2) => InvokeAll(arg0, arg1, arg2);
    }
}

namespace UnityEditor.Events
{
    using UnityEngine;
    using UnityEngine.Events;

    /// <summary>Unity's editor API for wiring persistent listeners, as a scene holds them; target and method come from the delegate.</summary>
    public static class UnityEventTools
    {
        public static void AddPersistentListener(UnityEvent unityEvent, UnityAction call) => unityEvent.AddPersistent(call, PersistentListenerMode.EventDefined, null);
        public static void AddPersistentListener<T0>(UnityEvent<T0> unityEvent, UnityAction<T0> call) => unityEvent.AddPersistent(call, PersistentListenerMode.EventDefined, null);
        public static void AddPersistentListener<T0, T1>(UnityEvent<T0, T1> unityEvent, UnityAction<T0, T1> call) => unityEvent.AddPersistent(call, PersistentListenerMode.EventDefined, null);
        public static void AddVoidPersistentListener(UnityEventBase unityEvent, UnityAction call) => unityEvent.AddPersistent(call, PersistentListenerMode.Void, null);
        public static void AddBoolPersistentListener(UnityEventBase unityEvent, UnityAction<bool> call, bool argument) => unityEvent.AddPersistent(call, PersistentListenerMode.Bool, argument);
        public static void AddIntPersistentListener(UnityEventBase unityEvent, UnityAction<int> call, int argument) => unityEvent.AddPersistent(call, PersistentListenerMode.Int, argument);
        public static void AddFloatPersistentListener(UnityEventBase unityEvent, UnityAction<float> call, float argument) => unityEvent.AddPersistent(call, PersistentListenerMode.Float, argument);
        public static void AddStringPersistentListener(UnityEventBase unityEvent, UnityAction<string> call, string argument) => unityEvent.AddPersistent(call, PersistentListenerMode.String, argument);
        public static void AddObjectPersistentListener<T>(UnityEventBase unityEvent, UnityAction<T> call, T argument) where T : Object => unityEvent.AddPersistent(call, PersistentListenerMode.Object, argument);
    }
}

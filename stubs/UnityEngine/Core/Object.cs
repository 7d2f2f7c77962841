// Stand-in for Unity's UnityEngine.Object: names, destroyed-compares-null, Destroy, Instantiate, Find.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        static int nextId;
        int instanceId = ++nextId;
        internal bool destroyed;
        string _name;
        public virtual string name { get => _name ?? ""; set => _name = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => instanceId;
        public override string ToString() => $"{name} ({GetType().FullName})";
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => instanceId;

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            if (IsNull(a) || IsNull(b)) return IsNull(a) && IsNull(b);
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);

        public static void Destroy(Object obj, float t = 0f)
        {
            if (IsNull(obj)) return;
            if (t > 0f) EngineLoop.Schedule(Time.time + t, () => Destroy(obj));
            else EngineLoop.QueueDestroy(obj);
        }
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false) => EngineLoop.DestroyNow(obj);
        /// <summary>
        /// Does nothing in this stub, unlike Unity, which moves the object out of its scene so that
        /// loading another scene does not destroy it.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>Finds the first live component (or GameObject) of the type in the scene.</summary>
        public static T FindObjectOfType<T>(bool includeInactive = false) where T : Object => (T)FindObjectOfType(typeof(T), includeInactive);
        public static Object FindObjectOfType(Type type, bool includeInactive = false) => FindObjectsOfType(type, includeInactive).FirstOrDefault();
        public static T[] FindObjectsOfType<T>(bool includeInactive = false) where T : Object => FindObjectsOfType(typeof(T), includeInactive).Cast<T>().ToArray();
        public static Object[] FindObjectsOfType(Type type, bool includeInactive = false)
        {
            var list = new List<Object>();
            foreach (var go in EngineLoop.AllGameObjects())
            {
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (type.IsInstanceOfType(go)) list.Add(go);
                foreach (var c in go.components) if (type.IsInstanceOfType(c)) list.Add(c);
            }
            return list.ToArray();
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, false, (position, rotation));
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Clone(original, parent, false, (position, rotation));
        public static Object Instantiate(Object original) => Clone(original, null, false, null);
        public static Object Instantiate(Object original, Transform parent) => Clone(original, parent, false, null);

        static Object Clone(Object original, Transform parent, bool worldStays, (Vector3, Quaternion)? pose)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                var copy = (Object)original.MemberwiseClone();
                copy.instanceId = ++nextId;
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            var clone = GameObject.CloneHierarchy(srcGo, map);
            clone.name = srcGo.name + "(Clone)";
            if (parent != null) clone.transform.SetParent(parent, worldStays);
            if (pose.HasValue) { clone.transform.position = pose.Value.Item1; clone.transform.rotation = pose.Value.Item2; }
            foreach (var pair in map) if (pair.Key is Component c) SerializedFields.CopyFields(c, (Component)pair.Value, map);
            clone.ActivateTree();
            return original is GameObject ? clone : map[original];
        }
    }
}

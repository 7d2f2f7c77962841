// Stand-in for Unity's serializer: fills serialized fields as the inspector would, and copies them for Instantiate.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine
{
    internal static class SerializedFields
    {
        static readonly Dictionary<Type, FieldInfo[]> cache = new Dictionary<Type, FieldInfo[]>();

        /// <summary>The fields Unity serializes: public or [SerializeField], not static, readonly or [NonSerialized].</summary>
        internal static FieldInfo[] Fields(Type type)
        {
            lock (cache)
            {
                if (cache.TryGetValue(type, out var f)) return f;
                var list = new List<FieldInfo>();
                for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                    list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(x => (x.IsPublic || x.IsDefined(typeof(SerializeField))) && !x.IsNotSerialized && !x.IsInitOnly));
                return cache[type] = list.ToArray();
            }
        }

        static bool IsSerializableClass(Type t) =>
            t.IsClass && !t.IsAbstract && !typeof(Object).IsAssignableFrom(t) && !typeof(Delegate).IsAssignableFrom(t) && t != typeof(string)
            && (t.IsSerializable || (t.Namespace ?? "").StartsWith("UnityEngine")) && t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null;

        /// <summary>Gives null serialized fields the values Unity's serializer gives them: empty strings, arrays, lists, events and serializable classes.</summary>
        internal static void FillDefaults(object obj, int depth)
        {
            // Nesting stops after eight levels here (depth 0 to 7). Unity's serializer goes down
            // to its limit of ten.
            if (depth > 7) return;
            foreach (var f in Fields(obj.GetType()))
            {
                var t = f.FieldType;
                var v = f.GetValue(obj);
                if (v == null)
                {
                    if (t == typeof(string)) v = "";
                    else if (t.IsArray && t.GetArrayRank() == 1) v = Array.CreateInstance(t.GetElementType(), 0);
                    else if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) v = Activator.CreateInstance(t);
                    else if (IsSerializableClass(t)) v = Activator.CreateInstance(t, true);
                    else continue;
                    f.SetValue(obj, v);
                }
                if (IsSerializableClass(v.GetType()) && !(v is UnityEventBase) && !(v is IEnumerable)) FillDefaults(v, depth + 1);
                else if (v is IList list && !(v is string))
                    foreach (var item in list) if (item != null && IsSerializableClass(item.GetType())) FillDefaults(item, depth + 1);
            }
        }

        /// <summary>Copies the serialized fields of src into dst, pointing references inside the cloned hierarchy at their clones.</summary>
        internal static void CopyFields(object src, object dst, Dictionary<Object, Object> map, int depth = 0)
        {
            foreach (var f in Fields(src.GetType()))
            {
                var t = f.FieldType;
                if (t.IsValueType || t == typeof(string) || typeof(Object).IsAssignableFrom(t) || t.IsArray || typeof(IList).IsAssignableFrom(t) || IsSerializableClass(t))
                    f.SetValue(dst, Copy(f.GetValue(src), map, depth));
            }
        }

        static object Copy(object v, Dictionary<Object, Object> map, int depth)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var n) ? n : o;
                case string _: return v;
                case UnityEventBase e: return e.CloneFor(map);
                case Array a:
                    var na = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) na.SetValue(Copy(a.GetValue(i), map, depth), i);
                    return na;
                case IList l when v.GetType().IsGenericType:
                    var nl = (IList)Activator.CreateInstance(v.GetType());
                    foreach (var item in l) nl.Add(Copy(item, map, depth));
                    return nl;
            }
            var t = v.GetType();
            if (t.IsValueType || depth > 7 || !IsSerializableClass(t)) return v;
            var copy = Activator.CreateInstance(t, true);
            CopyFields(v, copy, map, depth + 1);
            return copy;
        }
    }
}

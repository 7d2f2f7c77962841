// Stand-in for Unity's JsonUtility: Unity's serializer rules (public and [SerializeField] fields of [Serializable] types), parsed with System.Text.Json.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        const int MaxDepth = 10;
        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();
        static readonly CultureInfo inv = CultureInfo.InvariantCulture;

        /// <summary>Writes the object's serialized fields; null gives "", a value with no fields "{}".</summary>
        public static string ToJson(object obj)
        {
            if (obj == null) return "";
            var sb = new StringBuilder();
            var t = obj.GetType();
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t.IsArray || obj is IList) sb.Append("{}");
            else WriteObject(sb, obj, 0);
            return sb.ToString();
        }

        /// <summary>A new T with the fields the JSON object names; missing fields keep their defaults.</summary>
        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrEmpty(json)) return default;
            var t = typeof(T);
            if (typeof(Object).IsAssignableFrom(t)) throw new ArgumentException($"Cannot deserialize JSON to new instances of type '{t.Name}.'");
            JsonDocument doc;
            try { doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip }); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message); }
            using (doc)
            {
                if (doc.RootElement.ValueKind != JsonValueKind.Object || t.IsPrimitive || t.IsEnum || t == typeof(string) || t.IsArray || typeof(IList).IsAssignableFrom(t))
                    throw new ArgumentException("JSON must represent an object type.");
                var obj = Create(t);
                Fill(obj, doc.RootElement, 0);
                return (T)obj;
            }
        }

        /// <summary>The fields Unity serializes, base class first: public or [SerializeField], not static, readonly or [NonSerialized].</summary>
        static FieldInfo[] Fields(Type type)
        {
            lock (fieldCache)
            {
                if (fieldCache.TryGetValue(type, out var f)) return f;
                var chain = new List<Type>();
                for (var t = type; t != null && t != typeof(object) && t != typeof(ValueType) && t != typeof(MonoBehaviour) && t != typeof(Object); t = t.BaseType) chain.Insert(0, t);
                return fieldCache[type] = chain.SelectMany(t => t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    .Where(x => (x.IsPublic || x.IsDefined(typeof(SerializeField))) && !x.IsNotSerialized && !x.IsInitOnly && Supported(x.FieldType, false)).ToArray();
            }
        }

        static Type ElementType(Type t) => t.IsArray ? (t.GetArrayRank() == 1 ? t.GetElementType() : null)
            : t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? t.GetGenericArguments()[0] : null;
        /// <summary>Plain [Serializable] classes and structs of the program or the engine (not System types such as DateTime or Dictionary).</summary>
        static bool IsComposite(Type t) => t.IsSerializable && !t.IsAbstract && !t.IsPrimitive && !t.IsEnum && !t.IsArray && !t.ContainsGenericParameters
            && t.Assembly != typeof(object).Assembly && !typeof(Delegate).IsAssignableFrom(t) && !typeof(Object).IsAssignableFrom(t);
        static bool Supported(Type t, bool inList)
        {
            if (t.IsPrimitive) return t != typeof(IntPtr) && t != typeof(UIntPtr);
            if (t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            var e = ElementType(t);
            if (e != null) return !inList && Supported(e, true);
            return IsComposite(t);
        }
        static object Create(Type t) => t.IsValueType || t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
            ? Activator.CreateInstance(t, true) : RuntimeHelpers.GetUninitializedObject(t);

        // ---- writing ----
        static void WriteObject(StringBuilder sb, object obj, int depth)
        {
            sb.Append('{');
            bool first = true;
            foreach (var f in Fields(obj.GetType()))
            {
                if (depth >= MaxDepth && (IsComposite(f.FieldType) || (ElementType(f.FieldType) is Type e && IsComposite(e)))) continue;
                if (!first) sb.Append(',');
                first = false;
                WriteString(sb, f.Name);
                sb.Append(':');
                WriteValue(sb, f.GetValue(obj), f.FieldType, depth);
            }
            sb.Append('}');
        }

        static void WriteValue(StringBuilder sb, object v, Type t, int depth)
        {
            if (t == typeof(string)) WriteString(sb, (string)v ?? "");
            else if (t == typeof(bool)) sb.Append((bool)v ? "true" : "false");
            else if (t == typeof(float)) sb.Append(Number(((float)v).ToString("R", inv)));
            else if (t == typeof(double)) sb.Append(Number(((double)v).ToString("R", inv)));
            else if (t == typeof(char)) sb.Append((int)(char)v);
            else if (t.IsEnum) sb.Append(((IFormattable)Convert.ChangeType(v, Enum.GetUnderlyingType(t))).ToString(null, inv));
            else if (t.IsPrimitive) sb.Append(((IFormattable)v).ToString(null, inv));
            else if (typeof(Object).IsAssignableFrom(t)) sb.Append("{\"instanceID\":").Append(v is Object o && o != null ? o.GetInstanceID() : 0).Append('}');
            else if (ElementType(t) is Type e)
            {
                sb.Append('[');
                int i = 0;
                if (v is IList list) foreach (var item in list) { if (i++ > 0) sb.Append(','); WriteValue(sb, item, e, depth); }
                sb.Append(']');
            }
            else WriteObject(sb, v ?? Create(t), depth + 1);
        }

        /// <summary>Whole floats keep a ".0" as Unity writes them (1 -> 1.0).</summary>
        static string Number(string s) => s.All(c => char.IsDigit(c) || c == '-') ? s + ".0" : s;

        static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4")); else sb.Append(c);
                        break;
                }
            sb.Append('"');
        }

        // ---- reading ----
        static void Fill(object target, JsonElement json, int depth)
        {
            foreach (var f in Fields(target.GetType()))
                if (json.TryGetProperty(f.Name, out var v)) f.SetValue(target, Read(v, f.FieldType, f.GetValue(target), depth));
        }

        /// <summary>The value of the JSON element as type t; a value of the wrong kind leaves the current one.</summary>
        static object Read(JsonElement v, Type t, object current, int depth)
        {
            var k = v.ValueKind;
            if (t == typeof(string)) return k == JsonValueKind.String ? v.GetString() : current;
            if (t == typeof(bool)) return k == JsonValueKind.True ? true : k == JsonValueKind.False ? false : current;
            if (t.IsPrimitive || t.IsEnum)
            {
                if (k != JsonValueKind.Number) return current;
                var nt = t.IsEnum ? Enum.GetUnderlyingType(t) : t;
                object n;
                try
                {
                    if (nt == typeof(float) || nt == typeof(double)) n = Convert.ChangeType(v.GetDouble(), nt, inv);
                    else if (v.TryGetInt64(out long l)) n = Convert.ChangeType(l, nt, inv);
                    else if (v.TryGetUInt64(out ulong u)) n = Convert.ChangeType(u, nt, inv);
                    else n = Convert.ChangeType(Math.Truncate(v.GetDouble()), nt, inv);
                }
                catch (OverflowException) { return current; }
                return t.IsEnum ? Enum.ToObject(t, n) : n;
            }
            if (typeof(Object).IsAssignableFrom(t)) return current;
            if (ElementType(t) is Type e)
            {
                if (k != JsonValueKind.Array) return current;
                var items = v.EnumerateArray().Select(x => Read(x, e, IsComposite(e) ? Create(e) : e.IsValueType ? Activator.CreateInstance(e) : e == typeof(string) ? "" : null, depth)).ToList();
                if (t.IsArray) { var a = Array.CreateInstance(e, items.Count); for (int i = 0; i < a.Length; i++) a.SetValue(items[i], i); return a; }
                var list = (IList)Activator.CreateInstance(t);
                foreach (var item in items) list.Add(item);
                return list;
            }
            if (k != JsonValueKind.Object || depth >= MaxDepth) return current;
            var obj = current ?? Create(t);
            Fill(obj, v, depth + 1);
            return obj;
        }
    }
}

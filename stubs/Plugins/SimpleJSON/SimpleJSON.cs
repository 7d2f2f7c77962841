// Stand-in for the SimpleJSON asset: a lenient JSON reader with the read-only node API the program calls.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SimpleJSON
{
    public static class JSON
    {
        public static JSONNode Parse(string text) => JSONNode.Parse(text);
    }

    /// <summary>A JSON value. A missing key or index gives a "missing" node that, like a JSON null, compares == null.</summary>
    public abstract class JSONNode : IEnumerable<JSONNode>
    {
        /// <summary>
        /// These indexers only read here, unlike SimpleJSON, whose indexers also set values and
        /// whose node for a missing key adds itself to its parent once something is assigned to it.
        /// </summary>
        public virtual JSONNode this[string key] => JSONLeaf.Missing();
        public virtual JSONNode this[int index] => JSONLeaf.Missing();
        public virtual string Value => "";
        public virtual int Count => 0;
        public virtual bool HasKey(string key) => false;
        protected virtual IEnumerable<JSONNode> Children { get { yield break; } }
        public IEnumerator<JSONNode> GetEnumerator() => Children.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        double AsDouble => double.TryParse(Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : 0;
        public int AsInt => (int)AsDouble;
        public float AsFloat => (float)AsDouble;
        public bool AsBool
        {
            get
            {
                string v = Value.Trim();
                if (bool.TryParse(v, out bool b)) return b;
                // A number counts as true here only when nonzero, so "0" gives false, unlike
                // SimpleJSON, whose fallback after bool.TryParse treats any non-empty Value as
                // true.
                if (double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) return d != 0;
                return v.Length > 0 && v != "null";
            }
        }
        /// <summary>This node as an array; a missing node gives an empty array, any other non-array null.</summary>
        public JSONArray AsArray => this as JSONArray ?? (this is JSONLeaf l && l.Kind == '?' ? new JSONArray() : null);

        public static implicit operator string(JSONNode node) => node == null ? null : node.Value;

        static bool IsNullish(object o) => o is null || (o is JSONLeaf l && (l.Kind == 'n' || l.Kind == '?'));
        public static bool operator ==(JSONNode a, object b) => ReferenceEquals(a, b) || (IsNullish(a) && IsNullish(b));
        public static bool operator !=(JSONNode a, object b) => !(a == b);
        public override bool Equals(object obj) => this == obj;
        public override int GetHashCode() => base.GetHashCode();

        public override string ToString()
        {
            var sb = new StringBuilder();
            Write(sb);
            return sb.ToString();
        }
        internal abstract void Write(StringBuilder sb);

        internal static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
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
                        if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        /// <summary>
        /// Parses JSON leniently: keys may be unquoted, values may be bare words, and newlines separate members
        /// like commas. Empty text gives a missing node (== null).
        /// </summary>
        public static JSONNode Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return JSONLeaf.Missing();
            return new Reader { s = text }.ReadValue();
        }

        class Reader
        {
            internal string s;
            int i;

            // Skips blanks, newlines and (when separators is true) commas.
            void Skip(bool separators)
            {
                while (i < s.Length && (char.IsWhiteSpace(s[i]) || s[i] == '\uFEFF' || (separators && s[i] == ','))) i++;
            }

            internal JSONNode ReadValue()
            {
                Skip(false);
                if (i >= s.Length) return new JSONLeaf("", 's');
                char c = s[i];
                if (c == '{')
                {
                    var obj = new JSONObject();
                    i++;
                    while (true)
                    {
                        Skip(true);
                        if (i >= s.Length) break;
                        if (s[i] == '}') { i++; break; }
                        string key = s[i] == '"' || s[i] == '\'' ? ReadQuoted() : ReadBare(":,}\r\n").Trim();
                        Skip(false);
                        if (i < s.Length && s[i] == ':') { i++; obj.Set(key, ReadValue()); }
                        else obj.Set(key, new JSONLeaf(null, 'n'));
                    }
                    return obj;
                }
                if (c == '[')
                {
                    var arr = new JSONArray();
                    i++;
                    while (true)
                    {
                        Skip(true);
                        if (i >= s.Length) break;
                        if (s[i] == ']') { i++; break; }
                        if (s[i] == '}') { i++; continue; } // stray
                        arr.items.Add(ReadValue());
                    }
                    return arr;
                }
                if (c == '"' || c == '\'') return new JSONLeaf(ReadQuoted(), 's');
                string word = ReadBare(",}]\r\n").Trim();
                switch (word)
                {
                    case "true": case "false": return new JSONLeaf(word, 'b');
                    case "null": return new JSONLeaf(null, 'n');
                }
                bool numeric = word.Length > 0 && (char.IsDigit(word[0]) || word[0] == '-' || word[0] == '+' || word[0] == '.')
                    && double.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out _);
                return new JSONLeaf(word, numeric ? '0' : 's');
            }

            string ReadBare(string stops)
            {
                int start = i;
                while (i < s.Length && stops.IndexOf(s[i]) < 0) i++;
                return s.Substring(start, i - start);
            }

            string ReadQuoted()
            {
                char quote = s[i++];
                var sb = new StringBuilder();
                while (i < s.Length && s[i] != quote)
                {
                    char c = s[i++];
                    if (c != '\\' || i >= s.Length) { sb.Append(c); continue; }
                    c = s[i++];
                    switch (c)
                    {
                        case 'n': sb.Append('\n'); break;
                        case 't': sb.Append('\t'); break;
                        case 'r': sb.Append('\r'); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'u':
                            if (i + 4 <= s.Length && int.TryParse(s.Substring(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int code))
                            {
                                sb.Append((char)code);
                                i += 4;
                            }
                            else sb.Append('u');
                            break;
                        default: sb.Append(c); break; // \" \\ \/ and anything else stand for themselves
                    }
                }
                i++; // closing quote (or past the end)
                return sb.ToString();
            }
        }
    }

    public class JSONArray : JSONNode
    {
        internal readonly List<JSONNode> items = new List<JSONNode>();
        public override JSONNode this[int index] => index >= 0 && index < items.Count ? items[index] : JSONLeaf.Missing();
        public override int Count => items.Count;
        protected override IEnumerable<JSONNode> Children => items;
        internal override void Write(StringBuilder sb)
        {
            sb.Append('[');
            for (int i = 0; i < items.Count; i++)
            {
                if (i > 0) sb.Append(',');
                items[i].Write(sb);
            }
            sb.Append(']');
        }
    }

    public class JSONObject : JSONNode
    {
        readonly List<string> keys = new List<string>();
        readonly Dictionary<string, JSONNode> members = new Dictionary<string, JSONNode>();
        internal void Set(string key, JSONNode value)
        {
            if (!members.ContainsKey(key)) keys.Add(key);
            members[key] = value;
        }
        public override JSONNode this[string key] => key != null && members.TryGetValue(key, out var n) ? n : JSONLeaf.Missing();
        public override int Count => keys.Count;
        public override bool HasKey(string key) => key != null && members.ContainsKey(key);
        protected override IEnumerable<JSONNode> Children { get { foreach (var k in keys) yield return members[k]; } }
        internal override void Write(StringBuilder sb)
        {
            sb.Append('{');
            for (int i = 0; i < keys.Count; i++)
            {
                if (i > 0) sb.Append(',');
                WriteString(sb, keys[i]);
                sb.Append(':');
                members[keys[i]].Write(sb);
            }
            sb.Append('}');
        }
    }

    /// <summary>A string ('s'), number ('0', kept as written), bool ('b'), null ('n') or missing ('?') value.</summary>
    sealed class JSONLeaf : JSONNode
    {
        internal readonly string Text;
        internal readonly char Kind;
        internal JSONLeaf(string text, char kind) { Text = text; Kind = kind; }
        internal static JSONLeaf Missing() => new JSONLeaf(null, '?');
        /// <summary>
        /// A number's Value is its text as written, so "1.50" stays "1.50", unlike SimpleJSON,
        /// which keeps numbers as double and gives them back reformatted as "1.5".
        /// </summary>
        public override string Value => Kind == 'n' ? "null" : Text ?? "";
        internal override void Write(StringBuilder sb)
        {
            if (Kind == 's') WriteString(sb, Text);
            else if (Kind != '?') sb.Append(Value);
        }
    }
}

// Replacement for the SimpleJSON library over System.Text.Json, written from the scripts' calls.
// A missing key (or an index out of range) reads as a node that compares equal to null: its Value
// is "", its As… numbers are 0 and AsBool is false, a string cast gives null, and AsArray/AsObject
// give an empty container that is then stored under that key. A JSON null also compares equal to null.
// Two values (or a value and a string) compare by their text; objects and arrays by reference.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;

// SubscriptionPage imports both SimpleJSON and OnePF, which each have a JSON class, and calls
// JSON.Parse unqualified: this global JSON (found before either import) is SimpleJSON's.
public static class JSON
{
    public static SimpleJSON.JSONNode Parse(string aJSON)
    {
        return SimpleJSON.JSONNode.Parse(aJSON);
    }
}

namespace SimpleJSON
{
    public static class JSON
    {
        public static JSONNode Parse(string aJSON)
        {
            return JSONNode.Parse(aJSON);
        }
    }

    public abstract class JSONNode : IEnumerable<JSONNode>
    {
        public virtual JSONNode this[string aKey]
        {
            get { return new JSONLazyCreator(this, aKey); }
            set { }
        }

        public virtual JSONNode this[int aIndex]
        {
            get { return new JSONLazyCreator(this, null); }
            set { }
        }

        public virtual string Value
        {
            get { return string.Empty; }
            set { }
        }

        public virtual int Count { get { return 0; } }

        public virtual void Add(string aKey, JSONNode aItem) { }

        public void Add(JSONNode aItem)
        {
            Add(null, aItem);
        }

        // Values of an object, items of an array.
        internal virtual IEnumerable<JSONNode> Children { get { yield break; } }

        public IEnumerator<JSONNode> GetEnumerator()
        {
            return Children.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        // True for a missing key and for a JSON null.
        internal virtual bool IsNull { get { return false; } }

        public virtual JSONArray AsArray { get { return this as JSONArray; } }

        public virtual JSONClass AsObject { get { return this as JSONClass; } }

        public int AsInt
        {
            get
            {
                int i;
                if (int.TryParse(Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out i))
                    return i;
                double d;
                if (!IsBoolean && double.TryParse(Value, NumberStyles.Float, CultureInfo.InvariantCulture, out d) && Math.Abs(d) < 9e18)
                    return unchecked((int)(long)d);   // e.g. a uint written as a float comes back bit for bit
                return 0;
            }
        }

        public float AsFloat { get { return (float)AsDouble; } }

        public double AsDouble
        {
            get
            {
                double d;
                if (!IsBoolean && double.TryParse(Value, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                    return d;
                return 0;
            }
        }

        // true/false (also as text); a number is true when it is not 0; anything else is false.
        public bool AsBool
        {
            get
            {
                bool b;
                if (bool.TryParse(Value, out b))
                    return b;
                // From here on this stub differs from SimpleJSON, whose AsBool gives true for any
                // non-empty text that is not true or false; here "0" and "yes" both give false.
                double d;
                if (double.TryParse(Value, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                    return d != 0;
                return false;
            }
        }

        internal virtual bool IsBoolean { get { return false; } }

        public static implicit operator JSONNode(string s)
        {
            return new JSONData(s);
        }

        public static implicit operator string(JSONNode d)
        {
            return d == null ? null : d.Value;
        }

        /// <summary>
        /// SimpleJSON's own == compares nodes by reference, apart from a missing key against null,
        /// so there a value never equals a string or another value with the same text; this stub
        /// compares them by text.
        /// </summary>
        public static bool operator ==(JSONNode a, object b)
        {
            if (ReferenceEquals(a, b))
                return true;
            bool aNull = a is null || a.IsNull;
            bool bNull = b is null || (b is JSONNode n && n.IsNull);
            if (aNull || bNull)
                return aNull && bNull;
            // Values (text, number, bool) compare by their text, so `id == node["id"]` works as written.
            if (a is JSONData && (b is string || b is JSONData))
                return a.Value == (b is string s ? s : ((JSONData)b).Value);
            return false;
        }

        public static bool operator !=(JSONNode a, object b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return this == obj;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        // Compact JSON text.
        public override string ToString()
        {
            var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
                Write(writer);
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        internal abstract void Write(Utf8JsonWriter writer);

        // Null for empty or malformed text.
        public static JSONNode Parse(string aJSON)
        {
            if (string.IsNullOrWhiteSpace(aJSON))
                return null;
            try
            {
                var options = new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip };
                using (var doc = JsonDocument.Parse(aJSON, options))
                    return FromElement(doc.RootElement);
            }
            catch (JsonException)
            {
                // Malformed text gives null here, while SimpleJSON's own parser throws on
                // unbalanced brackets or quotation marks.
                return null;
            }
        }

        static JSONNode FromElement(JsonElement e)
        {
            switch (e.ValueKind)
            {
                case JsonValueKind.Object:
                    var obj = new JSONClass();
                    foreach (var p in e.EnumerateObject())
                        obj[p.Name] = FromElement(p.Value);
                    return obj;
                case JsonValueKind.Array:
                    var arr = new JSONArray();
                    foreach (var item in e.EnumerateArray())
                        arr.Add(FromElement(item));
                    return arr;
                case JsonValueKind.String:
                    return new JSONData(e.GetString());
                case JsonValueKind.Number:
                    return new JSONData(e.GetRawText(), JSONData.Kind.Number);
                case JsonValueKind.True:
                    return new JSONData(true);
                case JsonValueKind.False:
                    return new JSONData(false);
                default:
                    return new JSONData((string)null);
            }
        }
    }

    public class JSONArray : JSONNode
    {
        readonly List<JSONNode> m_List = new List<JSONNode>();

        public override JSONNode this[int aIndex]
        {
            get { return aIndex >= 0 && aIndex < m_List.Count ? m_List[aIndex] : new JSONLazyCreator(this, null); }
            set
            {
                if (aIndex >= 0 && aIndex < m_List.Count)
                    m_List[aIndex] = value ?? new JSONData((string)null);
                else
                    Add(value);
            }
        }

        public override int Count { get { return m_List.Count; } }

        public override void Add(string aKey, JSONNode aItem)
        {
            m_List.Add(aItem ?? new JSONData((string)null));
        }

        internal override IEnumerable<JSONNode> Children { get { return m_List; } }

        internal override void Write(Utf8JsonWriter writer)
        {
            writer.WriteStartArray();
            foreach (var item in m_List)
                item.Write(writer);
            writer.WriteEndArray();
        }
    }

    public class JSONClass : JSONNode
    {
        readonly OrderedDictionary<string, JSONNode> m_Dict = new OrderedDictionary<string, JSONNode>();

        public override JSONNode this[string aKey]
        {
            get
            {
                JSONNode node;
                return aKey != null && m_Dict.TryGetValue(aKey, out node) ? node : new JSONLazyCreator(this, aKey);
            }
            set { Add(aKey, value); }
        }

        public override int Count { get { return m_Dict.Count; } }

        // Adding an existing key replaces its value.
        public override void Add(string aKey, JSONNode aItem)
        {
            // An empty key is stored as the key "" here, while SimpleJSON gives an empty key, like
            // a null one, a fresh Guid key.
            m_Dict[aKey ?? Guid.NewGuid().ToString()] = aItem ?? new JSONData((string)null);
        }

        internal override IEnumerable<JSONNode> Children { get { return m_Dict.Values; } }

        // foreach over an object gives its key/value pairs.
        public new IEnumerator<KeyValuePair<string, JSONNode>> GetEnumerator()
        {
            return m_Dict.GetEnumerator();
        }

        internal override void Write(Utf8JsonWriter writer)
        {
            writer.WriteStartObject();
            foreach (var kvp in m_Dict)
            {
                writer.WritePropertyName(kvp.Key);
                kvp.Value.Write(writer);
            }
            writer.WriteEndObject();
        }
    }

    public class JSONData : JSONNode
    {
        internal enum Kind { String, Number, Bool, Null }

        static readonly Regex JsonNumber = new Regex(@"^-?(0|[1-9][0-9]*)(\.[0-9]+)?([eE][+-]?[0-9]+)?$");

        string m_Data;
        readonly Kind m_Kind;

        public JSONData(string aData)
        {
            m_Data = aData;
            m_Kind = aData == null ? Kind.Null : Kind.String;
        }

        public JSONData(int aData) : this(aData.ToString(CultureInfo.InvariantCulture), Kind.Number) { }

        public JSONData(float aData) : this(aData.ToString("R", CultureInfo.InvariantCulture), Kind.Number) { }

        public JSONData(double aData) : this(aData.ToString("R", CultureInfo.InvariantCulture), Kind.Number) { }

        public JSONData(bool aData) : this(aData ? "true" : "false", Kind.Bool) { }

        internal JSONData(string aData, Kind kind)
        {
            m_Data = aData;
            m_Kind = kind;
        }

        public override string Value
        {
            get { return m_Data ?? string.Empty; }
            set { m_Data = value; }
        }

        internal override bool IsNull { get { return m_Kind == Kind.Null; } }

        internal override bool IsBoolean { get { return m_Kind == Kind.Bool; } }

        internal override void Write(Utf8JsonWriter writer)
        {
            if (m_Kind == Kind.Null || m_Data == null)
                writer.WriteNullValue();
            else if (m_Kind == Kind.Bool)
                writer.WriteBooleanValue(m_Data == "true");
            else if (m_Kind == Kind.Number && JsonNumber.IsMatch(m_Data))
                writer.WriteRawValue(m_Data);
            else
                writer.WriteStringValue(m_Data);   // text, or a number JSON cannot hold (NaN, Infinity)
        }
    }

    // What a missing key or index reads as. Writing through it (AsArray, AsObject, an indexer
    // set or Add) stores the new container in the node it was read from.
    internal class JSONLazyCreator : JSONNode
    {
        readonly JSONNode m_Parent;
        readonly string m_Key;

        public JSONLazyCreator(JSONNode aParent, string aKey)
        {
            m_Parent = aParent;
            m_Key = aKey;
        }

        T Set<T>(T aValue) where T : JSONNode
        {
            if (m_Key != null)
                m_Parent[m_Key] = aValue;
            else
                m_Parent.Add(aValue);
            return aValue;
        }

        public override JSONNode this[string aKey]
        {
            get { return new JSONLazyCreator(this, aKey); }
            set { Set(new JSONClass())[aKey] = value; }
        }

        public override JSONNode this[int aIndex]
        {
            get { return new JSONLazyCreator(this, null); }
            set { Set(new JSONArray()).Add(value); }
        }

        public override void Add(string aKey, JSONNode aItem)
        {
            if (aKey != null)
                Set(new JSONClass()).Add(aKey, aItem);
            else
                Set(new JSONArray()).Add(aItem);
        }

        internal override bool IsNull { get { return true; } }

        public override JSONArray AsArray { get { return Set(new JSONArray()); } }

        public override JSONClass AsObject { get { return Set(new JSONClass()); } }

        internal override void Write(Utf8JsonWriter writer)
        {
            writer.WriteNullValue();
        }
    }
}

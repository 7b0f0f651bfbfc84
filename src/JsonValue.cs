using System;
using System.Collections.Generic;
using System.Globalization;

namespace NordeTia
{
    /// <summary>
    /// JSON value node.
    /// Use Json.Parse() to create one, and indexers / accessors to read values.
    /// Use Json.Object() / Json.Array() / Json.String() / etc. to write values.
    /// </summary>
    internal sealed class JsonValue
    {
        //  Type
        public JsonType Type { get; private set; }

        //  Private storage
        private readonly bool   _bool;
        private readonly double _number;
        private readonly string _string;
        private readonly List<JsonValue> _array;
        private readonly Dictionary<string, JsonValue> _object;

        // Constructor
        private JsonValue(JsonType type) { Type = type; }

        private JsonValue(bool b)   { Type = JsonType.Bool;   _bool   = b; }
        private JsonValue(double n) { Type = JsonType.Number; _number = n; }
        private JsonValue(string s) { Type = JsonType.String; _string = s; }
        private JsonValue(List<JsonValue> arr) { Type = JsonType.Array;  _array  = arr; }
        private JsonValue(Dictionary<string, JsonValue> obj) { Type = JsonType.Object; _object = obj; }

        // Factory helpers

        public static JsonValue FromBool(bool b) => b ? True : False;
        public static JsonValue FromDouble(double n) => new JsonValue(n);
        public static JsonValue FromInt(int n) => new JsonValue(n);
        public static JsonValue FromDecimal(decimal n) => new JsonValue((double)n);
        public static JsonValue FromString(string s) => s == null ? Null : new JsonValue(s);
        public static JsonValue FromArray(List<JsonValue> arr) => new JsonValue(arr ?? new List<JsonValue>());
        public static JsonValue FromObject(Dictionary<string, JsonValue> obj) => new JsonValue(obj ?? new Dictionary<string, JsonValue>(StringComparer.Ordinal));

        // Builder helpers (used by Json.Object / Json.Array)

        /// <summary>
        /// Build a JSON object from alternating key/value pairs:
        /// Json.Object("k", value, ...)
        /// </summary>
        public static JsonValue Object(params object[] keyValuePairs)
        {
            if (keyValuePairs == null || keyValuePairs.Length % 2 != 0)
                throw new ArgumentException("Object() requires an even number of key/value arguments.");

            var dict = new Dictionary<string, JsonValue>(StringComparer.Ordinal);
            for (int i = 0; i < keyValuePairs.Length; i += 2)
            {
                string key = keyValuePairs[i] as string;
                if (key == null)
                    throw new ArgumentException("Key at index " + i + " must be a string.");
                var val = keyValuePairs[i + 1];
                dict[key] = val as JsonValue ?? Null;
            }
            return FromObject(dict);
        }

        /// <summary>Build a JSON array from variable arguments.</summary>
        public static JsonValue Array(params JsonValue[] elements)
        {
            var list = new List<JsonValue>();
            if (elements != null) list.AddRange(elements);
            return FromArray(list);
        }

        // Short factory names (used by Json)

        public static JsonValue Bool(bool b) => FromBool(b);
        public static JsonValue Number(int n) => FromInt(n);
        public static JsonValue Number(decimal n) => FromDecimal(n);
        public static JsonValue Number(double n) => FromDouble(n);
        public static JsonValue String(string s) => FromString(s);

        // Type-check shortcuts

        public bool IsNull => Type == JsonType.Null;
        public bool IsBool => Type == JsonType.Bool;
        public bool IsNumber => Type == JsonType.Number;
        public bool IsString => Type == JsonType.String;
        public bool IsArray => Type == JsonType.Array;
        public bool IsObject => Type == JsonType.Object;

        // Value accessors

        /// <summary>Returns the string representation of the value.</summary>
        public string AsString
        {
            get
            {
                switch (Type)
                {
                    case JsonType.String: return _string;
                    case JsonType.Number: return _number.ToString(CultureInfo.InvariantCulture);
                    case JsonType.Bool: return _bool ? "true" : "false";
                    default: return string.Empty;
                }
            }
        }

        public decimal AsDecimal
        {
            get
            {
                if (Type == JsonType.Number) return (decimal)_number;
                decimal d;
                return Decimal.TryParse(
                          _string,
                          NumberStyles.Any,
                          CultureInfo.InvariantCulture, out d) ? d : 0m;
            }
        }

        public int AsInt => (int)AsDecimal;

        public bool AsBool
        {
            get
            {
                if (Type == JsonType.Bool) return _bool;
                if (Type == JsonType.String) return _string == "1" || string.Equals(_string, "true", StringComparison.OrdinalIgnoreCase);
                if (Type == JsonType.Number) return _number != 0;
                return false;
            }
        }

        /// <summary>Number of elements / keys.</summary>
        public int Count
        {
            get
            {
                if (Type == JsonType.Array) return _array.Count;
                if (Type == JsonType.Object) return _object.Count;
                return 0;
            }
        }

        // Indexers

        /// <summary>
        /// Object key accessor.  Returns Null if key is absent or this is not an object.
        /// Fully nullable - callers never need to null-check intermediate values.
        /// </summary>
        public JsonValue this[string key]
        {
            get
            {
                if (Type != JsonType.Object || key == null) return Null;
                JsonValue v;
                return _object.TryGetValue(key, out v) ? v : Null;
            }
        }

        /// <summary>
        /// Array index accessor.  Returns Null if out of range or this is not an array.
        /// </summary>
        public JsonValue this[int index]
        {
            get
            {
                if (Type != JsonType.Array || index < 0 || index >= _array.Count) return Null;
                return _array[index];
            }
        }

        /// <summary>Enumerate object keys.</summary>
        public IEnumerable<string> Keys
        {
            get { return Type == JsonType.Object ? _object.Keys : (IEnumerable<string>)new string[0]; }
        }

        // Mutation helpers

        /// <summary>Set a named key on a JSON object node (returns <c>this</c> for chaining).</summary>
        public JsonValue Set(string key, JsonValue value)
        {
            if (Type == JsonType.Object && key != null)
                _object[key] = value ?? Null;
            return this;
        }

        /// <summary>Append an element to a JSON array node (returns <c>this</c> for chaining).</summary>
        public JsonValue Add(JsonValue element)
        {
            if (Type == JsonType.Array)
                _array.Add(element ?? Null);
            return this;
        }

        /// <summary>Internal: expose raw number for the stringifier.</summary>
        internal double RawNumber => _number;

        /// <summary>Internal: expose raw array for the stringifier.</summary>
        internal List<JsonValue> RawArray => _array;

        /// <summary>Internal: expose raw object dict for the stringifier.</summary>
        internal Dictionary<string, JsonValue> RawObject => _object;

        // Shared null/true/false singletons

        public static readonly JsonValue Null = new JsonValue(JsonType.Null);
        public static readonly JsonValue True = new JsonValue(true);
        public static readonly JsonValue False = new JsonValue(false);
    }
}

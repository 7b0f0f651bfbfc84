using System;
using System.Text;

namespace NordeTia
{
    /// <summary>
    /// Static entry-point for all JSON operations.
    /// Equivalent to Node.js global namespace: JSON.parse() / JSON.stringify().
    /// No third-party library required.
    /// </summary>
    internal static class Json
    {
        /// <summary>Returns JsonValue.Null — the typed JSON null literal.</summary>
        public static JsonValue Null => JsonValue.Null;
        public static JsonValue Bool(bool b) => JsonValue.Bool(b);
        public static JsonValue Number(int n) => JsonValue.Number(n);
        public static JsonValue Number(decimal n) => JsonValue.Number(n);
        public static JsonValue String(string s) => JsonValue.String(s);
        public static JsonValue Object(params object[] kv) => JsonValue.Object(kv);
        public static JsonValue Array(params JsonValue[] el) => JsonValue.Array(el);

        public static JsonValue Parse(string json)
        {
            // Null or empty input returns JsonValue.Null instead of failing, and Execute relies on
            // this for empty bodies.
            if (string.IsNullOrEmpty(json)) return JsonValue.Null;
            var parser = new JsonParser(json);
            return parser.ParseValue();
        }

        /// <summary>
        /// Serialize a <see cref="JsonValue"/> to a JSON string.
        /// </summary>
        /// <param name="value">The value to serialize.</param>
        /// <param name="indent">If true, produces indented JSON.</param>
        public static string Stringify(JsonValue value, bool indent = false)
        {
            // A C# null is written as the literal "null".
            if (value == null) return "null";
            var sb = new StringBuilder();
            // Indented output starts at level 0, and -1 is passed for compact output.
            JsonStringifier.Write(value, sb, indent ? 0 : -1);
            return sb.ToString();
        }
    }
}

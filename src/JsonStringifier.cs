/*
 * Writes a JsonValue tree back to JSON text in a caller-supplied StringBuilder. Write recurses
 * through arrays and objects and passes the indent level one deeper for each nesting. NewLine
 * writes the line breaks and indentation, and it does nothing in compact mode. WriteNumber and
 * WriteString handle the cases where JSON text is more limited than a double or a .NET string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace NordeTia
{
    /// <summary>
    /// Writes a JsonValue as JSON text, used by Json.Stringify().
    /// indent &lt; 0 writes compact JSON; otherwise nested values are indented two spaces per level.
    /// </summary>
    internal static class JsonStringifier
    {
        public static void Write(JsonValue value, StringBuilder sb, int indent)
        {
            // A null reference is written as JSON null.
            if (value == null) { sb.Append("null"); return; }

            switch (value.Type)
            {
                case JsonType.Bool:   sb.Append(value.AsBool ? "true" : "false"); break;
                case JsonType.Number: WriteNumber(value.RawNumber, sb); break;
                case JsonType.String: WriteString(value.AsString, sb); break;
                case JsonType.Array:
                    sb.Append('[');
                    List<JsonValue> arr = value.RawArray;
                    for (int i = 0; i < arr.Count; i++)
                    {
                        if (i > 0) sb.Append(',');
                        NewLine(sb, indent, 1);
                        Write(arr[i], sb, indent < 0 ? indent : indent + 1);
                    }
                    // An empty array is written as "[]". Otherwise, [1,2] at indent 0 gives "[\n
                    // 1,\n  2\n]".
                    if (arr.Count > 0) NewLine(sb, indent, 0);
                    sb.Append(']');
                    break;
                case JsonType.Object:
                    sb.Append('{');
                    bool first = true;
                    foreach (KeyValuePair<string, JsonValue> kv in value.RawObject)
                    {
                        if (!first) sb.Append(',');
                        first = false;
                        NewLine(sb, indent, 1);
                        WriteString(kv.Key, sb);
                        // Indented output adds a space after the colon, and compact output does
                        // not.
                        sb.Append(indent < 0 ? ":" : ": ");
                        Write(kv.Value, sb, indent < 0 ? indent : indent + 1);
                    }
                    if (!first) NewLine(sb, indent, 0);
                    sb.Append('}');
                    break;
                default:
                    sb.Append("null");
                    break;
            }
        }

        private static void NewLine(StringBuilder sb, int indent, int extra)
        {
            if (indent < 0) return;
            // Element lines use extra 1 and the closing bracket uses extra 0, so children sit one
            // level deeper than their container.
            sb.Append('\n').Append(' ', (indent + extra) * 2);
        }

        private static void WriteNumber(double n, StringBuilder sb)
        {
            // JSON has no NaN or Infinity, so these are written as null.
            if (Double.IsNaN(n) || Double.IsInfinity(n))
                sb.Append("null");
            else if (n == Math.Floor(n) && Math.Abs(n) < 1e15)
                sb.Append(((long)n).ToString(CultureInfo.InvariantCulture));
            else
                sb.Append(n.ToString("R", CultureInfo.InvariantCulture));
        }

        private static void WriteString(string s, StringBuilder sb)
        {
            sb.Append('"');
            foreach (char c in s ?? String.Empty)
            {
                switch (c)
                {
                    case '"':  sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\b': sb.Append("\\b");  break;
                    case '\f': sb.Append("\\f");  break;
                    case '\n': sb.Append("\\n");  break;
                    case '\r': sb.Append("\\r");  break;
                    case '\t': sb.Append("\\t");  break;
                    default:
                        if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }
    }
}

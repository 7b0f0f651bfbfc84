/*
 * Builds and reads the brace-delimited KEY=value blocks exchanged with the plugin host. Pack
 * writes keys as given and wraps a value in single quotes when it contains a reserved character,
 * doubling any embedded apostrophes. Unpack finds one key in a block and undoes that quoting, and
 * the typed Unpack variants return a default when the value is absent, empty or unparsable. Ok and
 * Error build the standard result blocks through Pack.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace NordeTia
{
    /// <summary>
    /// Helpers to build and parse the type-safe KEY=value blocks used by the .NET
    /// plugin interface:
    /// <code>{KEY=value,KEY=value}</code>
    /// Example: {Res=0,ExtraBalance=9.37,Amount=5.00,Approved=1}
    /// </summary>
    internal static class ProtocolHelper
    {
        /// <summary>
        /// A value containing a space, brace, comma, equals sign, semicolon or apostrophe is
        /// wrapped in single quotes so that Unpack can find where it ends.
        /// </summary>
        private static readonly char[] ReservedChars = { ' ', '{', '}', ',', '=', ';', '\'' };

        // Build

        /// <summary>Build a response block: {Key=value,Key=value}.</summary>
        public static string Pack(params string[] keyValues)
        {
            // A null argument list or an odd count throws, since every key needs a value.
            if (keyValues == null || keyValues.Length % 2 != 0)
                throw new ArgumentException("Pack requires an even number of key/value arguments.");

            StringBuilder sb = new StringBuilder("{");
            for (int i = 0; i < keyValues.Length; i += 2)
            {
                if (i > 0) sb.Append(',');
                string key = keyValues[i] ?? String.Empty;
                string val = keyValues[i + 1] ?? String.Empty;
                // Keys are appended as given, without quoting; null keys and values become empty
                // strings.
                sb.Append(key).Append('=').Append(QuoteIfNeeded(val));
            }
            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>Build a block from a dictionary, preserving value quoting.</summary>
        public static string Pack(IEnumerable<KeyValuePair<string, string>> pairs)
        {
            StringBuilder sb = new StringBuilder("{");
            bool first = true;
            foreach (KeyValuePair<string, string> kv in pairs)
            {
                if (!first) sb.Append(',');
                // Produces the same output as the params overload, in the enumeration order of
                // pairs.
                sb.Append(kv.Key ?? String.Empty).Append('=').Append(QuoteIfNeeded(kv.Value ?? String.Empty));
                first = false;
            }
            sb.Append('}');
            return sb.ToString();
        }

        // Parse

        /// <summary>
        /// Extract a single value from a block. Handles single-quoted values with ''
        /// escaping and plain (unquoted) values. Returns string.Empty when absent.
        /// </summary>
        public static string Unpack(string block, string key)
        {
            if (String.IsNullOrEmpty(block) || String.IsNullOrEmpty(key)) return String.Empty;

            int searchFrom = 0;
            while (searchFrom < block.Length)
            {
                // The key match ignores case, so "amount" finds "Amount=5.00".
                int keyIndex = block.IndexOf(key + "=", searchFrom, StringComparison.OrdinalIgnoreCase);
                if (keyIndex < 0) break;

                // Guard against matches embedded in another key (e.g. "Amount=" inside "ExtraBalance=")
                // or inside a quoted value (an odd count of quotes before the match)
                if (keyIndex > 0 && (block[keyIndex - 1] != '{' && block[keyIndex - 1] != ','
                                     || block.Substring(0, keyIndex).Split('\'').Length % 2 == 0))
                {
                    // A hit is skipped when the character before it is not '{' or ',' (for example
                    // key "Balance" inside "ExtraBalance="), or when an odd number of apostrophes
                    // precede it, which places it inside a quoted value. A hit at position 0 is
                    // always accepted.
                    searchFrom = keyIndex + 1;
                    continue;
                }

                int valueStart = keyIndex + key.Length + 1;
                // A key at the very end with nothing after '=' yields an empty string.
                if (valueStart >= block.Length) return String.Empty;

                // Single-quoted value
                if (block[valueStart] == '\'')
                {
                    int i = valueStart + 1;
                    while (i < block.Length)
                    {
                        // In "{Msg='it''s ok',Res=0}" the doubled apostrophe is stepped over, and
                        // the scan stops at the single apostrophe before the comma.
                        if (block[i] == '\'')
                        {
                            // doubled '' = escaped apostrophe
                            if (i + 1 < block.Length && block[i + 1] == '\'') { i += 2; continue; }
                            break;
                        }
                        i++;
                    }
                    // With no closing apostrophe, i ends at the block length and the rest of the
                    // block becomes the value.
                    string raw = block.Substring(valueStart + 1, i - valueStart - 1);
                    // Undoing Pack's doubling turns the example back into "it's ok".
                    return raw.Replace("''", "'");
                }

                int end = valueStart;
                while (end < block.Length && block[end] != ',' && block[end] != '}') end++;
                // An unquoted value runs to the next ',' or '}', or to the end of the block if
                // neither follows.
                return block.Substring(valueStart, end - valueStart);
            }
            // Reached when the key is absent or every occurrence was rejected by the guard above.
            return String.Empty;
        }

        public static bool UnpackBool(string block, string key, bool defaultValue = false)
        {
            string v = Unpack(block, key);
            if (String.IsNullOrEmpty(v)) return defaultValue;
            // Only "1" is true; "true", "0" or any other text gives false, while an absent value
            // gives the default.
            return v == "1";
        }

        public static double UnpackDouble(string block, string key, double defaultValue = 0)
        {
            string v = Unpack(block, key);
            if (String.IsNullOrEmpty(v)) return defaultValue;
            double parsed;
            // NumberStyles.Any with the invariant culture accepts thousands separators, so
            // "1,234.50" parses as 1234.5.
            return Double.TryParse(v, System.Globalization.NumberStyles.Any,
                                   System.Globalization.CultureInfo.InvariantCulture, out parsed)
                 ? parsed : defaultValue;
        }

        public static decimal UnpackDecimal(string block, string key, decimal defaultValue = 0)
        {
            string v = Unpack(block, key);
            if (String.IsNullOrEmpty(v)) return defaultValue;
            decimal parsed;
            return Decimal.TryParse(v, System.Globalization.NumberStyles.Any,
                                    System.Globalization.CultureInfo.InvariantCulture, out parsed)
                 ? parsed : defaultValue;
        }

        public static int UnpackInt(string block, string key, int defaultValue = 0)
        {
            string v = Unpack(block, key);
            if (String.IsNullOrEmpty(v)) return defaultValue;
            int parsed;
            // Int32.TryParse uses the current culture and integer style, so "5.00" fails and
            // returns the default, unlike UnpackDecimal, which accepts it.
            return Int32.TryParse(v, out parsed) ? parsed : defaultValue;
        }

        // Common responses

        /// <summary>{Res=0, ...extra pairs}.</summary>
        public static string Ok(params string[] extra)
        {
            // Res comes first, followed by the caller's pairs; an odd number of extra arguments
            // makes Pack throw.
            List<string> args = new List<string> { "Res", ResultCodes.OK };
            if (extra != null) args.AddRange(extra);
            return Pack(args.ToArray());
        }

        /// <summary>{Res=&lt;code&gt;, ResDesc=&lt;description&gt;}.</summary>
        public static string Error(string code, string description)
        {
            // A description with spaces or commas is quoted, so "Card declined" appears as 'Card
            // declined'.
            return Pack("Res", code, "ResDesc", description);
        }

        private static string QuoteIfNeeded(string value)
        {
            // "it's ok" becomes 'it''s ok', while "5.00" is returned unchanged.
            if (value.IndexOfAny(ReservedChars) >= 0)
                return "'" + value.Replace("'", "''") + "'";
            return value;
        }
    }
}

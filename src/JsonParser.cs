/*
 * Turns JSON text into a JsonValue tree with one parser object per text. The position _pos moves
 * forward through _text. ReadValue skips whitespace and picks a reader from the next character,
 * and objects and arrays call ReadValue again for each element. Each reader leaves _pos just past
 * what it consumed. Peek returns '\0' at the end of the text, so an expected-character check fails
 * instead of reading past the end. Errors throw JsonParseException with the offset where they were
 * found.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace NordeTia
{
    /// <summary>
    /// Recursive-descent JSON parser used by Json.Parse().
    /// Numbers are read as double with the invariant culture.
    /// </summary>
    internal sealed class JsonParser
    {
        private readonly string _text;
        /// <summary>
        /// Offset of the next unread character. It only moves forward.
        /// </summary>
        private int _pos;

        public JsonParser(string text)
        {
            // Null input parses as empty text, so ParseValue throws "Unexpected end of input."
            _text = text ?? String.Empty;
        }

        /// <summary>Parse the whole text as one JSON value; anything after it is an error.</summary>
        public JsonValue ParseValue()
        {
            JsonValue value = ReadValue();
            SkipWhitespace();
            // Text after the value is rejected. "1 2" fails at the '2'.
            if (_pos < _text.Length)
                throw new JsonParseException("Unexpected character '" + _text[_pos] + "' after the value.", _pos);
            return value;
        }

        private JsonValue ReadValue()
        {
            SkipWhitespace();
            if (_pos >= _text.Length)
                throw new JsonParseException("Unexpected end of input.", _pos);

            char c = _text[_pos];
            switch (c)
            {
                case '{': return ReadObject();
                case '[': return ReadArray();
                case '"': return JsonValue.FromString(ReadString());
                // The literal must be spelled out in full, so "tru" or "nul" throws.
                case 't': ReadLiteral("true");  return JsonValue.True;
                case 'f': ReadLiteral("false"); return JsonValue.False;
                case 'n': ReadLiteral("null");  return JsonValue.Null;
            }
            if (c == '-' || (c >= '0' && c <= '9'))
                return ReadNumber();
            throw new JsonParseException("Unexpected character '" + c + "'.", _pos);
        }

        private JsonValue ReadObject()
        {
            // Keys are compared by exact characters, so "a" and "A" are different keys.
            var dict = new Dictionary<string, JsonValue>(StringComparer.Ordinal);
            _pos++; // '{'
            SkipWhitespace();
            if (Peek() == '}') { _pos++; return JsonValue.FromObject(dict); }

            while (true)
            {
                SkipWhitespace();
                // A trailing comma, as in {"a":1,}, reaches '}' here and throws "Expected a string
                // key."
                if (Peek() != '"')
                    throw new JsonParseException("Expected a string key.", _pos);
                string key = ReadString();
                SkipWhitespace();
                Expect(':');
                // For a duplicate key, the last value wins.
                dict[key] = ReadValue();
                SkipWhitespace();
                if (Peek() == ',') { _pos++; continue; }
                Expect('}');
                return JsonValue.FromObject(dict);
            }
        }

        private JsonValue ReadArray()
        {
            var list = new List<JsonValue>();
            _pos++; // '['
            SkipWhitespace();
            if (Peek() == ']') { _pos++; return JsonValue.FromArray(list); }

            while (true)
            {
                list.Add(ReadValue());
                SkipWhitespace();
                // After a comma, ReadValue must find a value. [1,] fails at ']'.
                if (Peek() == ',') { _pos++; continue; }
                Expect(']');
                return JsonValue.FromArray(list);
            }
        }

        private string ReadString()
        {
            // Errors about unterminated strings point at the opening quote.
            int start = _pos;
            _pos++; // opening quote
            var sb = new StringBuilder();
            while (true)
            {
                if (_pos >= _text.Length)
                    throw new JsonParseException("Unterminated string.", start);
                char c = _text[_pos++];
                if (c == '"') return sb.ToString();
                // Raw control characters below a space must be escaped inside strings.
                if (c < ' ')
                    throw new JsonParseException("Control character in string.", _pos - 1);
                if (c != '\\') { sb.Append(c); continue; }

                if (_pos >= _text.Length)
                    throw new JsonParseException("Unterminated string.", start);
                char e = _text[_pos++];
                switch (e)
                {
                    case '"':  sb.Append('"');  break;
                    case '\\': sb.Append('\\'); break;
                    case '/':  sb.Append('/');  break;
                    case 'b':  sb.Append('\b'); break;
                    case 'f':  sb.Append('\f'); break;
                    case 'n':  sb.Append('\n'); break;
                    case 'r':  sb.Append('\r'); break;
                    case 't':  sb.Append('\t'); break;
                    case 'u':
                        int code;
                        if (_pos + 4 > _text.Length ||
                            !Int32.TryParse(_text.Substring(_pos, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code))
                            throw new JsonParseException("Invalid \\u escape.", _pos - 2);
                        sb.Append((char)code);
                        _pos += 4;
                        break;
                    default:
                        throw new JsonParseException("Invalid escape '\\" + e + "'.", _pos - 2);
                }
            }
        }

        private JsonValue ReadNumber()
        {
            int start = _pos;
            if (Peek() == '-') _pos++;
            if (!IsDigit(Peek()))
                throw new JsonParseException("Invalid number.", start);
            // A leading zero takes only that digit. In "0123" the number ends after the 0, and the
            // '1' then fails as trailing text or a missing separator.
            if (Peek() == '0') _pos++;
            else SkipDigits();
            if (Peek() == '.')
            {
                _pos++;
                // A fraction needs a digit after the dot, so "1." and "1.e5" are invalid.
                if (!IsDigit(Peek())) throw new JsonParseException("Invalid number.", start);
                SkipDigits();
            }
            if (Peek() == 'e' || Peek() == 'E')
            {
                _pos++;
                if (Peek() == '+' || Peek() == '-') _pos++;
                if (!IsDigit(Peek())) throw new JsonParseException("Invalid number.", start);
                SkipDigits();
            }
            // Only the validated slice is given to Double.Parse.
            string s = _text.Substring(start, _pos - start);
            return JsonValue.FromDouble(Double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture));
        }

        private void ReadLiteral(string literal)
        {
            if (String.CompareOrdinal(_text, _pos, literal, 0, literal.Length) != 0)
                throw new JsonParseException("Invalid literal.", _pos);
            _pos += literal.Length;
        }

        private void Expect(char c)
        {
            if (Peek() != c)
                throw new JsonParseException("Expected '" + c + "'.", _pos);
            _pos++;
        }

        private char Peek()
        {
            // '\0' at the end of input never matches any expected character, so checks fail
            // cleanly.
            return _pos < _text.Length ? _text[_pos] : '\0';
        }

        private static bool IsDigit(char c)
        {
            return c >= '0' && c <= '9';
        }

        private void SkipDigits()
        {
            while (IsDigit(Peek())) _pos++;
        }

        private void SkipWhitespace()
        {
            // Only space, tab, newline and carriage return count as whitespace, as JSON defines
            // it.
            while (_pos < _text.Length &&
                   (_text[_pos] == ' ' || _text[_pos] == '\t' || _text[_pos] == '\n' || _text[_pos] == '\r'))
                _pos++;
        }
    }
}

/*
 * Parses a JSON document into nested Dictionary<string, object>, List<object>, string, double,
 * bool and null values. It is a recursive-descent reader over one string with a shared cursor.
 * Read requires the top level to be an object and the whole text to be consumed apart from
 * trailing whitespace. Every malformed input raises the same InvalidDataException from Bad. This
 * includes duplicate keys, nesting beyond 64 levels, non-finite numbers, raw control characters in
 * strings and trailing data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Stencil
{
    /// <summary>Dependency-free parser for JSON stored in a .glb.</summary>
    internal sealed class ReferenceJson
    {
        private readonly string _text;
        /// <summary>
        /// Index of the next unread character; every helper advances it, so calls must happen in
        /// grammar order.
        /// </summary>
        private int _at;
        private ReferenceJson(string text) { _text = text; }

        internal static Dictionary<string, object> Read(string text)
        {
            var reader = new ReferenceJson(text);
            var value = reader.Value(0) as Dictionary<string, object>;
            reader.Space();
            // The null check also rejects a top-level array, string, number or literal null.
            if (value == null || reader._at != text.Length) throw Bad();
            return value;
        }

        private static InvalidDataException Bad() { return new InvalidDataException("Invalid GLB JSON."); }
        /// <summary>
        /// Only the four JSON whitespace characters are skipped.
        /// </summary>
        private void Space() { while (_at < _text.Length && " \t\r\n".IndexOf(_text[_at]) >= 0) _at++; }
        private bool Take(char c) { if (_at < _text.Length && _text[_at] == c) { _at++; return true; } return false; }
        private void Need(char c) { if (!Take(c)) throw Bad(); }

        private object Value(int depth)
        {
            // The depth bound keeps hostile nesting from overflowing the call stack.
            if (depth > 64) throw Bad();
            Space();
            if (_at == _text.Length) throw Bad();
            char c = _text[_at];
            if (c == '"') return Text();
            if (Take('{'))
            {
                var result = new Dictionary<string, object>(StringComparer.Ordinal);
                Space();
                if (Take('}')) return result;
                while (true)
                {
                    Space(); string key = Text(); Space(); Need(':'); object value = Value(depth + 1);
                    // Duplicate keys are an error rather than last-one-wins.
                    if (result.ContainsKey(key)) throw Bad();
                    result.Add(key, value); Space();
                    if (Take('}')) return result;
                    Need(',');
                }
            }
            if (Take('['))
            {
                var result = new List<object>();
                Space();
                if (Take(']')) return result;
                while (true)
                {
                    result.Add(Value(depth + 1)); Space();
                    if (Take(']')) return result;
                    Need(',');
                }
            }
            // Literals match as prefixes: in "trueX" the X is left for the caller, which then
            // fails at Need or at the end check.
            foreach (var word in new[] { "true", "false", "null" })
            {
                if (_at + word.Length <= _text.Length && string.CompareOrdinal(_text, _at, word, 0, word.Length) == 0)
                {
                    _at += word.Length;
                    return word == "null" ? null : (object)(word == "true");
                }
            }
            // Leading zeros are not consumed: "01" reads 0 and leaves "1" to fail in the caller,
            // and a lone "-" fails at the digit check.
            int start = _at;
            Take('-');
            if (!Take('0'))
            {
                if (_at == _text.Length || _text[_at] < '1' || _text[_at] > '9') throw Bad();
                Digits();
            }
            if (Take('.')) { int fraction = _at; Digits(); if (fraction == _at) throw Bad(); }
            // The exponent sign is optional, but at least one digit must follow.
            if (Take('e') || Take('E')) { if (!Take('+')) Take('-'); int exponent = _at; Digits(); if (exponent == _at) throw Bad(); }
            double number;
            // InvariantCulture keeps the decimal point independent of the machine's locale.
            if (!double.TryParse(_text.Substring(start, _at - start), NumberStyles.Float, CultureInfo.InvariantCulture, out number) || double.IsNaN(number) || double.IsInfinity(number)) throw Bad();
            return number;
        }

        private void Digits() { while (_at < _text.Length && _text[_at] >= '0' && _text[_at] <= '9') _at++; }
        private string Text()
        {
            Need('"');
            var result = new StringBuilder();
            while (_at < _text.Length)
            {
                char c = _text[_at++];
                if (c == '"') return result.ToString();
                // Unescaped control characters below space are invalid JSON.
                if (c < ' ') throw Bad();
                if (c != '\\') { result.Append(c); continue; }
                if (_at == _text.Length) throw Bad();
                switch (_text[_at++])
                {
                    case '"': result.Append('"'); break;
                    case '\\': result.Append('\\'); break;
                    case '/': result.Append('/'); break;
                    case 'b': result.Append('\b'); break;
                    case 'f': result.Append('\f'); break;
                    case 'n': result.Append('\n'); break;
                    case 'r': result.Append('\r'); break;
                    case 't': result.Append('\t'); break;
                    case 'u':
                        ushort code;
                        if (_at + 4 > _text.Length || !ushort.TryParse(_text.Substring(_at, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code)) throw Bad();
                        result.Append((char)code); _at += 4; break;
                    default: throw Bad();
                }
            }
            // The text ended before the closing quote.
            throw Bad();
        }
    }
}

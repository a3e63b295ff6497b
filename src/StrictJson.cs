/*
 * Parses one JSON text into Dictionary, List, string, bool, null and numeric values by recursive
 * descent over a single cursor. Parse checks the size limit, reads one value and insists that only
 * whitespace follows it. Value looks at the first character and hands off to the object, array,
 * string or number reader. The object and array readers call Value again for each nested item.
 * Object then lets a caller insist that the result is a record, and any deviation throws
 * InvalidDataException with the offset where reading stopped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace GarvoVio {
    /// <summary>
    /// A strict JSON reader for records and catalogues. Objects become Dictionary&lt;string, object&gt;,
    /// arrays List&lt;object&gt;, integers long, other numbers a finite decimal or double. Anything
    /// that is not exact JSON, and anything that JSON allows but a record must not hold (duplicate
    /// keys, unpaired surrogates), throws InvalidDataException.
    /// </summary>
    internal sealed class StrictJson {
        /// <summary>
        /// text never changes. position is the index of the next unread character and is shared by
        /// every reader. Each reader starts on the first character of its value and leaves position
        /// just past that value, so its caller continues at the next separator.
        /// </summary>
        private readonly string text;
        private int position;

        private StrictJson(string json) { text = json; }

        /// <summary>
        /// maxLength counts UTF-16 code units. In {"a":1} x the value ends at offset 7 and
        /// SkipSpace stops at 8 on the x, which is not the length 9, so the parse fails with
        /// trailing text. Empty input fails in Value with unexpected end.
        /// </summary>
        internal static object Parse(string json, int maxLength) {
            if (json == null || json.Length > maxLength) throw new InvalidDataException("JSON input is missing or over its size limit.");
            var reader = new StrictJson(json);
            reader.SkipSpace();
            object value = reader.Value();
            reader.SkipSpace();
            if (reader.position != json.Length) throw reader.Error("trailing text");
            return value;
        }

        internal static Dictionary<string, object> Object(object value) {
            var result = value as Dictionary<string, object>;
            if (result == null) throw new InvalidDataException("JSON value is not an object.");
            return result;
        }

        /// <summary>
        /// Returns the exception rather than throwing it, so call sites read throw Error(...). The
        /// offset is wherever position stands, which can already be past the offending character.
        /// </summary>
        private InvalidDataException Error(string what) {
            return new InvalidDataException("Invalid JSON at offset " + position.ToString(CultureInfo.InvariantCulture) + ": " + what + ".");
        }

        private void SkipSpace() {
            while (position < text.Length && (text[position] == ' ' || text[position] == '\t' || text[position] == '\r' || text[position] == '\n')) position++;
        }

        /// <summary>
        /// Advances only on a match, and near the end of the text the shorter comparison fails. The
        /// character after the word is not checked, so trueX reads true and leaves X for the caller
        /// to refuse.
        /// </summary>
        private bool Literal(string word) {
            if (string.CompareOrdinal(text, position, word, 0, word.Length) != 0) return false;
            position += word.Length;
            return true;
        }

        private object Value() {
            if (position >= text.Length) throw Error("unexpected end");
            char c = text[position];
            if (c == '{') return ObjectValue();
            if (c == '[') return ArrayValue();
            if (c == '"') return StringValue();
            if (c == '-' || (c >= '0' && c <= '9')) return NumberValue();
            if (Literal("true")) return true;
            if (Literal("false")) return false;
            if (Literal("null")) return null;
            // NaN, Infinity and any other bare word end here.
            throw Error("unexpected token");
        }

        private Dictionary<string, object> ObjectValue() {
            var result = new Dictionary<string, object>(StringComparer.Ordinal);
            position++;
            SkipSpace();
            // The empty object is handled before the loop. Inside the loop a comma must be
            // followed by a key, so {"a":1,} fails with expected a key, and {'a':1} fails the same
            // way.
            if (position < text.Length && text[position] == '}') { position++; return result; }
            while (true) {
                SkipSpace();
                if (position >= text.Length || text[position] != '"') throw Error("expected a key");
                string key = StringValue();
                // A second value under one key would let a reader and a writer disagree on the
                // record, so it is refused rather than overwritten.
                if (result.ContainsKey(key)) throw Error("duplicate key");
                SkipSpace();
                if (position >= text.Length || text[position] != ':') throw Error("expected ':'");
                position++;
                SkipSpace();
                result.Add(key, Value());
                SkipSpace();
                if (position < text.Length && text[position] == ',') { position++; continue; }
                if (position < text.Length && text[position] == '}') { position++; return result; }
                throw Error("expected ',' or '}'");
            }
        }

        /// <summary>
        /// Follows the same pattern as ObjectValue. After a comma Value must find an element, so
        /// [1,] fails there with unexpected token.
        /// </summary>
        private List<object> ArrayValue() {
            var result = new List<object>();
            position++;
            SkipSpace();
            if (position < text.Length && text[position] == ']') { position++; return result; }
            while (true) {
                SkipSpace();
                result.Add(Value());
                SkipSpace();
                if (position < text.Length && text[position] == ',') { position++; continue; }
                if (position < text.Length && text[position] == ']') { position++; return result; }
                throw Error("expected ',' or ']'");
            }
        }

        private string StringValue() {
            var result = new StringBuilder();
            position++;
            while (true) {
                if (position >= text.Length) throw Error("unterminated string");
                char c = text[position++];
                if (c == '"') break;
                // Raw characters below U+0020, such as a literal tab, must be written as escapes.
                if (c < ' ') throw Error("control character in string");
                if (c != '\\') { result.Append(c); continue; }
                if (position >= text.Length) throw Error("unterminated escape");
                char e = text[position++];
                switch (e) {
                    case '"': case '\\': case '/': result.Append(e); break;
                    case 'b': result.Append('\b'); break;
                    case 'f': result.Append('\f'); break;
                    case 'n': result.Append('\n'); break;
                    case 'r': result.Append('\r'); break;
                    case 't': result.Append('\t'); break;
                    case 'u': result.Append(Hex4()); break;
                    default: throw Error("unknown escape");
                }
            }
            string value = result.ToString();
            // Escaped and raw surrogates alike must form pairs, so every string is valid UTF-16.
            for (int i = 0; i < value.Length; i++) {
                // A high surrogate directly followed by a low one is passed over as a pair. Any
                // other surrogate, such as a lone low one or a high one at the end, throws, at an
                // offset past the closing quote.
                if (char.IsHighSurrogate(value[i]) && i + 1 < value.Length && char.IsLowSurrogate(value[i + 1])) { i++; continue; }
                if (char.IsSurrogate(value[i])) throw Error("unpaired surrogate");
            }
            return value;
        }

        private char Hex4() {
            int value;
            // Exactly four characters must remain and parse as hexadecimal, so the value is at
            // most 0xFFFF and the cast to char keeps it whole.
            if (position + 4 > text.Length || !int.TryParse(text.Substring(position, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value)) throw Error("invalid unicode escape");
            position += 4;
            return (char)value;
        }

        /// <summary>
        /// Scans the grammar first, then converts the scanned text. With no fraction or exponent
        /// and a value that fits, the result is long, so -0 becomes 0. Otherwise it is decimal: 1e3
        /// gives 1000m, and an integer too large for long also lands there. Only when decimal fails
        /// does it use double.
        /// </summary>
        private object NumberValue() {
            int start = position;
            bool integer = true;
            if (text[position] == '-') position++;
            // JSON allows a single zero or a digit run without a leading zero.
            if (position < text.Length && text[position] == '0') position++;
            else if (!Digits()) throw Error("invalid number");
            if (position < text.Length && text[position] == '.') {
                position++;
                integer = false;
                if (!Digits()) throw Error("invalid fraction");
            }
            if (position < text.Length && (text[position] == 'e' || text[position] == 'E')) {
                position++;
                integer = false;
                if (position < text.Length && (text[position] == '+' || text[position] == '-')) position++;
                if (!Digits()) throw Error("invalid exponent");
            }
            string number = text.Substring(start, position - start);
            long whole;
            if (integer && long.TryParse(number, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out whole)) return whole;
            decimal exact;
            if (decimal.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out exact)) return exact;
            double approximate;
            // Depending on the runtime, double.TryParse either fails or returns infinity past its
            // range. Both cases are refused, so any double returned is finite.
            if (!double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out approximate) || double.IsNaN(approximate) || double.IsInfinity(approximate)) throw Error("number out of range");
            return approximate;
        }

        private bool Digits() {
            int start = position;
            while (position < text.Length && text[position] >= '0' && text[position] <= '9') position++;
            return position > start;
        }
    }
}

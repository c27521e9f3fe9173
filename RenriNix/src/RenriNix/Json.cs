/*
 * Keeps JSON fields in the order they were added and writes them out in that order as indented
 * text. JsonObject is a chainable list of name/value pairs. OrderedJsonWriter.Write starts
 * WriteValue at depth 0, and WriteValue picks a branch by the value's runtime type. Objects and
 * lists go to WriteObject and WriteArray, which call WriteValue again one level deeper. Indent
 * adds two spaces per level, and a final newline ends the text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace RenriNix
{
    /// <summary>
    /// A JSON object that keeps the order its values were added in.
    /// </summary>
    internal sealed class JsonObject : IEnumerable<KeyValuePair<string, object>>
    {
        /// <summary>
        /// A list rather than a dictionary, so insertion order is the output order. Duplicate names
        /// are not checked, and each one is written.
        /// </summary>
        private readonly List<KeyValuePair<string, object>> _fields = new List<KeyValuePair<string, object>>();

        /// <summary>
        /// Returns the same instance so that calls chain, as the status and open-request writers
        /// do.
        /// </summary>
        public JsonObject Add(string name, object value)
        {
            _fields.Add(new KeyValuePair<string, object>(name, value));
            return this;
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
        {
            return _fields.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// Writes a tree of JsonObject / string / int / bool / double / null / lists:
    /// two spaces per level, one value per line.
    /// </summary>
    internal static class OrderedJsonWriter
    {
        public static string Write(object value)
        {
            StringBuilder text = new StringBuilder();
            WriteValue(text, value, 0);
            // The output always ends with one line break after the root value.
            text.Append('\n');
            return text.ToString();
        }

        private static void WriteValue(StringBuilder text, object value, int depth)
        {
            // Null is tested first because none of the type tests below match null, and the final
            // branch would then throw on value.GetType().
            if (value == null)
            {
                text.Append("null");
            }
            else if (value is string)
            {
                // Strings must be caught before the IEnumerable test, since a string is enumerable
                // and would otherwise be walked as chars, which this writer rejects.
                WriteString(text, (string)value);
            }
            else if (value is bool)
            {
                text.Append((bool)value ? "true" : "false");
            }
            else if (value is int || value is long || value is short)
            {
                // Only int, long and short are widened to long here. Other integer types such as
                // byte, uint or ulong fall through to the exception.
                text.Append(Convert.ToInt64(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture));
            }
            else if (value is double || value is float || value is decimal)
            {
                double number = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                // JSON has no NaN or infinity, so these are written as null.
                if (double.IsNaN(number) || double.IsInfinity(number))
                {
                    text.Append("null");
                }
                else
                {
                    // The result is rounded to at most four decimals with no exponent: 3.0 gives
                    // "3", 2.5 gives "2.5" and 1.23456 gives "1.2346". A small negative value
                    // whose rendering is "-0" is written as 0.
                    string rendered = number.ToString("0.####", CultureInfo.InvariantCulture);
                    text.Append(rendered == "-0" ? "0" : rendered);
                }
            }
            else if (value is JsonObject)
            {
                // Checked before IEnumerable because JsonObject is itself enumerable and would
                // otherwise come out as an array of pairs.
                WriteObject(text, (JsonObject)value, depth);
            }
            else if (value is IEnumerable)
            {
                WriteArray(text, (IEnumerable)value, depth);
            }
            else
            {
                // Any other type, for example char, DateTime or an enum, is rejected rather than
                // guessed at.
                throw new ArgumentException("OrderedJsonWriter cannot write a " + value.GetType().Name);
            }
        }

        private static void WriteObject(StringBuilder text, JsonObject value, int depth)
        {
            text.Append('{');
            bool first = true;
            foreach (KeyValuePair<string, object> field in value)
            {
                // The comma goes before every item except the first, so no trailing comma is
                // written. For example, {"a": 1} at depth 0 becomes "{", then a newline, two
                // spaces, "\"a\": 1", another newline and "}".
                text.Append(first ? "\n" : ",\n");
                first = false;
                Indent(text, depth + 1);
                WriteString(text, field.Key);
                text.Append(": ");
                WriteValue(text, field.Value, depth + 1);
            }

            // An empty object stays "{}" on one line. Otherwise the closing brace goes on its own
            // line at the parent's indent.
            if (!first)
            {
                text.Append('\n');
                Indent(text, depth);
            }

            text.Append('}');
        }

        private static void WriteArray(StringBuilder text, IEnumerable value, int depth)
        {
            text.Append('[');
            bool first = true;
            foreach (object item in value)
            {
                text.Append(first ? "\n" : ",\n");
                first = false;
                Indent(text, depth + 1);
                WriteValue(text, item, depth + 1);
            }

            // An empty list is written as "[]" in the same way.
            if (!first)
            {
                text.Append('\n');
                Indent(text, depth);
            }

            text.Append(']');
        }

        private static void Indent(StringBuilder text, int depth)
        {
            text.Append(' ', depth * 2);
        }

        private static void WriteString(StringBuilder text, string value)
        {
            text.Append('"');
            foreach (char c in value)
            {
                switch (c)
                {
                    case '\"':
                        text.Append("\\\"");
                        break;
                    case '\\':
                        text.Append("\\\\");
                        break;
                    case '\n':
                        text.Append("\\n");
                        break;
                    case '\r':
                        text.Append("\\r");
                        break;
                    case '\t':
                        text.Append("\\t");
                        break;
                    default:
                        if (c < 0x20)
                        {
                            text.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            text.Append(c);
                        }

                        break;
                }
            }

            text.Append('"');
        }
    }
}

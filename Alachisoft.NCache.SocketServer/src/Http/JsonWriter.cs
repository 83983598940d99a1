using System.Globalization;
using System.Text;
using System.Collections.Generic;


namespace Alachisoft.NCache.SocketServer.Http
{
    /// <summary>
    /// Hand-rolled, minimal JSON emitter. Supports strings, 64-bit integers, booleans, arrays and
    /// objects. Strings are escaped per RFC 8259.
    /// </summary>
    public sealed class JsonWriter
    {
        private readonly StringBuilder _sb = new StringBuilder();
        /// <summary>
        /// One entry per open object or array. An empty stack means no scope is open.
        /// </summary>
        private readonly Stack<bool> _scopeHasItems = new Stack<bool>(); // per scope: has any entry been written yet?
        private int _indent;
        /// <summary>
        /// Set between a property name and its value, so the value gets no comma or line break of
        /// its own.
        /// </summary>
        private bool _afterPropertyName;

        /// <summary>Opens an object. Precede properties with <see cref="PropertyName"/> and a <see cref="Value(string)"/>.</summary>
        public void BeginObject()
        {
            // Called before the brace, so an object used as a property value follows the name
            // directly.
            StartItem();
            _sb.Append('{');
            _scopeHasItems.Push(false);
            _indent++;
        }

        /// <summary>Closes the open object.</summary>
        public void EndObject()
        {
            EndScope('}');
        }

        /// <summary>Opens an array. Precede each element with its <c>Value</c> call.</summary>
        public void BeginArray()
        {
            StartItem();
            _sb.Append('[');
            _scopeHasItems.Push(false);
            _indent++;
        }

        /// <summary>Closes the open array.</summary>
        public void EndArray()
        {
            EndScope(']');
        }

        /// <summary>Emits a property name. <b>Must</b> be followed by exactly one <see cref="Value(string)"/> (or a nested object/array).</summary>
        public void PropertyName(string name)
        {
            StartItem();
            WriteString(name);
            // A property name must be followed by exactly one value call, or the output is not
            // valid JSON.
            _sb.Append(": ");
            _afterPropertyName = true;
        }

        /// <summary>Emits a string-valued property.</summary>
        public void Property(string name, string value)
        {
            PropertyName(name);
            Value(value);
        }

        /// <summary>Emits a boolean-valued property.</summary>
        public void Property(string name, bool value)
        {
            PropertyName(name);
            Raw(value ? "true" : "false");
        }

        /// <summary>Emits an integer-valued property.</summary>
        public void Property(string name, long value)
        {
            PropertyName(name);
            Raw(value.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>Emits a string value. A <c>null</c> value is rendered as JSON <c>null</c>.</summary>
        public void Value(string value)
        {
            // Null still goes through Raw, so separators are written as for any other value.
            if (value == null)
            {
                Raw("null");
                return;
            }
            StartItem();
            WriteString(value);
        }

        /// <summary>Emits pre-formatted JSON text as a value.</summary>
        private void Raw(string raw)
        {
            StartItem();
            _sb.Append(raw);
        }

        /// <summary>Emits an integer value.</summary>
        public void Value(long value)
        {
            Raw(value.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>Emits a boolean value.</summary>
        public void Value(bool value)
        {
            Raw(value ? "true" : "false");
        }

        /// <summary>The JSON text produced so far (valid once every open scope has been closed).</summary>
        public override string ToString()
        {
            return _sb.ToString();
        }

        /// <summary>A <c>{"error": "&lt;message&gt;"}</c> envelope, escaped like any other string value.</summary>
        public static string ErrorObject(string message)
        {
            JsonWriter writer = new JsonWriter();
            writer.BeginObject();
            writer.Property("error", message);
            writer.EndObject();
            return writer.ToString();
        }

        private void StartItem()
        {
            // The value belonging to a just-written property name needs no separator or new line.
            if (_afterPropertyName)
            {
                _afterPropertyName = false;
                return;
            }
            // A scalar written at the top level needs no separator.
            if (_scopeHasItems.Count == 0) return; // root scalar

            // Replaces the top flag. The first entry gets no comma, and every entry starts on its
            // own indented line.
            bool hadItems = _scopeHasItems.Pop();
            if (hadItems) _sb.Append(',');
            _scopeHasItems.Push(true);
            NewLine();
        }

        /// <summary>
        /// Pop throws InvalidOperationException when no scope is open. The closer is not checked
        /// against the opener, so callers must pair them.
        /// </summary>
        private void EndScope(char closer)
        {
            bool hadItems = _scopeHasItems.Pop();
            // Indent drops before the line break so the closer lines up with its opener.
            // BeginObject, Property("a", 1), EndObject gives "{\n  \"a\": 1\n}".
            _indent--;
            // An empty scope closes on the same line, as "{}" or "[]".
            if (hadItems) NewLine();
            _sb.Append(closer);
        }

        private void NewLine()
        {
            _sb.Append('\n');
            _sb.Append(' ', _indent * 2);
        }

        private void WriteString(string value)
        {
            _sb.Append('"');
            foreach (char c in value)
            {
                switch (c)
                {
                    case '"': _sb.Append("\\\""); break;
                    case '\\': _sb.Append("\\\\"); break;
                    case '\n': _sb.Append("\\n"); break;
                    case '\r': _sb.Append("\\r"); break;
                    case '\t': _sb.Append("\\t"); break;
                    default:
                        if (c < 0x20)
                            _sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else
                            _sb.Append(c);
                        break;
                }
            }
            _sb.Append('"');
        }
    }
}

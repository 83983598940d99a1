using System;
using System.Text;

namespace Alachisoft.NCache.SocketServer.Resp.Protocol
{
    /// <summary>
    /// One client request: the command name (argument 0) plus its arguments, as raw bytes.
    /// Keys, fields, and values are binary safe - nothing is decoded until a handler asks for text.
    /// </summary>
    internal sealed class RespRequest
    {
        private readonly byte[][] _arguments;

        public RespRequest(byte[][] arguments)
        {
            // A null argument array becomes an empty request, so Count and Name never meet null.
            _arguments = arguments ?? new byte[0][];
            // Only the command name is decoded eagerly; the other arguments stay raw bytes.
            Name = _arguments.Length > 0 ? AsciiUpper(_arguments[0]) : string.Empty;
        }

        /// <summary>Command name, ASCII-uppercased for dispatch. Empty for a skippable frame.</summary>
        public string Name { get; private set; }

        /// <summary>Arguments including the command name at index 0.</summary>
        public int Count
        {
            get { return _arguments.Length; }
        }

        /// <summary>Number of arguments excluding the command name.</summary>
        public int ArgCount
        {
            get { return _arguments.Length == 0 ? 0 : _arguments.Length - 1; }
        }

        /// <summary>Raw bytes of argument <paramref name="index"/>, where 0 is the command name.</summary>
        public byte[] this[int index]
        {
            get { return _arguments[index]; }
        }

        /// <summary>Raw bytes of a command argument (excludes the command name).</summary>
        public byte[] GetArg(int argIndex)
        {
            // Argument indices here skip the command name, so GetArg(0) is the first argument
            // after it.
            return _arguments[argIndex + 1];
        }

        /// <summary>UTF-8 text of a command argument (excludes the command name).</summary>
        public string GetArgAsString(int argIndex)
        {
            return Encoding.UTF8.GetString(_arguments[argIndex + 1]);
        }

        /// <summary>
        /// Case-insensitive comparison of a command argument (excludes the command name)
        /// against a keyword - keywords like NX/PX/LIMIT are addressed case-insensitively.
        /// </summary>
        public bool ArgEquals(int argIndex, string keyword)
        {
            // Compares by byte length against the keyword, so a non-ASCII argument is never equal
            // to an ASCII keyword.
            return AsciiEqualsIgnoreCase(_arguments[argIndex + 1], keyword);
        }

        /// <summary>
        /// Printable description of the first <paramref name="maxArgs"/> arguments (command
        /// name excluded), for error and command logging.
        /// </summary>
        public string DescribeArgs(int maxArgs = 3, int maxArgLength = 32)
        {
            if (ArgCount == 0)
                return string.Empty;

            StringBuilder builder = new StringBuilder();
            // At most maxArgs arguments are shown, each cut to maxArgLength bytes with "..."
            // appended when cut.
            int count = Math.Min(ArgCount, maxArgs);
            for (int i = 0; i < count; i++)
            {
                if (builder.Length > 0)
                    builder.Append(", ");
                builder.Append('\'').Append(Printable(_arguments[i + 1], maxArgLength)).Append('\'');
            }
            return builder.ToString();
        }

        private static string Printable(byte[] value, int maxLength)
        {
            if (value == null)
                return string.Empty;

            int length = Math.Min(value.Length, maxLength);
            StringBuilder builder = new StringBuilder(length);
            for (int i = 0; i < length; i++)
            {
                byte b = value[i];
                // Non-printable bytes are masked with a dot.
                builder.Append((b < 0x20 || b >= 0x7f) ? '.' : (char)b);
            }
            if (value.Length > maxLength)
                builder.Append("...");
            return builder.ToString();
        }

        internal static string AsciiUpper(byte[] value)
        {
            if (value == null || value.Length == 0)
                return string.Empty;

            char[] chars = new char[value.Length];
            for (int i = 0; i < value.Length; i++)
            {
                byte b = value[i];
                // Folds only a-z; other bytes, including non-ASCII ones, become chars of the same
                // code unchanged.
                chars[i] = (char)(b >= (byte)'a' && b <= (byte)'z' ? b - 32 : b);
            }
            return new string(chars);
        }

        internal static bool AsciiEqualsIgnoreCase(byte[] value, string keyword)
        {
            // A length mismatch settles the comparison before any byte is looked at.
            if (value == null || value.Length != keyword.Length)
                return false;

            for (int i = 0; i < value.Length; i++)
            {
                byte b = value[i];
                if (b >= (byte)'a' && b <= (byte)'z')
                    b -= 32;

                char c = keyword[i];
                // The keyword is folded as well, so callers may pass either case.
                if (c >= 'a' && c <= 'z')
                    c -= (char)32;

                if (b != (byte)c)
                    return false;
            }
            return true;
        }
    }
}

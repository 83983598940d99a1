using System;
using System.Text;

namespace Alachisoft.NCache.SocketServer.Resp.Compatibility
{
    /// <summary>
    /// Holds a command's arguments as raw byte arrays; an argument itself may be null, and reads
    /// past either end return null instead of throwing.
    /// </summary>
    internal sealed class RespArgs
    {
        private readonly byte[][] _args;

        public RespArgs(byte[][] arguments)
        {
            // A null array becomes the shared empty one, so Count is 0 and never throws.
            _args = arguments ?? Empty;
        }

        public static RespArgs FromStrings(params string[] arguments)
        {
            if (arguments == null) return new RespArgs(Empty);

            var copy = new byte[arguments.Length][];
            for (int i = 0; i < arguments.Length; ++i)
                copy[i] = arguments[i] == null
                    ? null
                    : Encoding.UTF8.GetBytes(arguments[i]);
            return new RespArgs(copy);
        }

        /// <summary>The number of arguments under this command.</summary>
        public int Count => _args.Length;

        /// <summary>The raw bytes of one argument; clients send keys
        /// and values as opaque bytes.</summary>
        public byte[] this[int index] =>
            index < 0 || index >= _args.Length ? null : _args[index];

        /// <summary>The decoded text of one argument, for options,
        /// scores and ranges; binary payloads decode lossily.</summary>
        public string Text(int index)
        {
            byte[] raw = this[index];
            return raw == null ? null : Encoding.UTF8.GetString(raw);
        }

        /// <summary>Whether the argument is the given option keyword,
        /// compared ignoring case.</summary>
        public bool Matches(int index, string keyword)
        {
            byte[] raw = this[index];
            // A length mismatch fails early; this compares bytes against chars one to one, so a
            // multi-byte UTF-8 argument never matches.
            if (raw == null || keyword == null || raw.Length != keyword.Length)
                return false;
            for (int i = 0; i < raw.Length; ++i)
            {
                int a = raw[i];
                int b = keyword[i];
                // Only ASCII letters are folded, by subtracting 32; for example 'x' (120) becomes
                // 'X' (88), while other bytes must match exactly.
                if (a >= 'a' && a <= 'z') a -= 32;
                if (b >= 'a' && b <= 'z') b -= 32;
                if (a != b) return false;
            }
            return true;
        }

        /// <summary>The first argument uppercased, which is how
        /// subcommand routing reads it.</summary>
        public string Subcommand => Text(0)?.ToUpperInvariant();

        private static readonly byte[][] Empty = new byte[0][];
    }
}

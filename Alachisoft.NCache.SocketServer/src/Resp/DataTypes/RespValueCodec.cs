/*
 * Converts RESP member bytes to and from the JSON-value form the cache stores. Raw wraps the bytes
 * directly, and Tagged wraps a JSON string of r64: followed by their Base64. FromRaw, FromTagged
 * and Decode read both forms back and fall back to plain UTF-8 text when a value lacks the
 * expected shape.
 */
using System;
using System.Text;
using Alachisoft.NCache.Common.Caching;
using Alachisoft.NCache.Common.JSON;

namespace Alachisoft.NCache.SocketServer.Resp.DataTypes
{
    /// <summary>
    /// Storage representations for RESP-owned data types: raw bytes, or a
    /// tagged JSON string holding the Base64 form of the bytes.
    /// </summary>
    internal static class RespValueCodec
    {
        private const string Prefix = "r64:";

        public static ExtendedJsonValueBase Raw(byte[] value)
        {
            return new BinaryJsonValue(UserBinaryObject.CreateUserBinaryObject(
                value ?? new byte[0], null));
        }

        public static byte[] FromRaw(ExtendedJsonValueBase value)
        {
            if (value == null) return null;
            try
            {
                UserBinaryObject utf8 = value.ToUserBinaryObject();
                // A null binary object reads as empty bytes; null comes back only for a null value
                // or when both projections throw.
                if (utf8 == null) return new byte[0];
                return utf8.GetFullObject() ?? new byte[0];
            }
            catch
            {
                // Values that are not binary fall back to their JSON text.
                try { return Encoding.UTF8.GetBytes(value.ToJson() ?? string.Empty); }
                catch { return null; }
            }
        }

        /// <summary>
        /// For the bytes of hi the stored text is "r64:aGk=", quotes included, and because Base64
        /// has no quote or backslash it is a valid JSON string literal.
        /// </summary>
        public static ExtendedJsonValueBase Tagged(byte[] value)
        {
            string quoted = "\"" + Prefix
                + Convert.ToBase64String(value ?? new byte[0]) + "\"";
            return new BinaryJsonValue(UserBinaryObject.CreateUserBinaryObject(
                Encoding.UTF8.GetBytes(quoted), null));
        }

        public static byte[] FromTagged(ExtendedJsonValueBase value)
        {
            if (value == null) return null;
            string token = null;
            try { token = value.ToJson(); }
            catch { }
            if (token == null)
            {
                // Fall back to the raw byte projection.
                byte[] raw = FromRaw(value);
                if (raw == null) return null;
                token = Encoding.UTF8.GetString(raw);
            }
            return Decode(token);
        }

        /// <summary>
        /// Surrounding whitespace and one pair of quotes are stripped first, so "r64:aGk=" decodes
        /// to the bytes of hi.
        /// </summary>
        public static byte[] Decode(string text)
        {
            if (text == null) return null;
            string trimmed = text.Trim();
            if (trimmed.Length >= 2 && trimmed[0] == '"'
                && trimmed[trimmed.Length - 1] == '"')
                trimmed = trimmed.Substring(1, trimmed.Length - 2);
            // Untagged text, or a tag followed by invalid Base64, returns the UTF-8 bytes of the
            // original untrimmed text, quotes included.
            if (!trimmed.StartsWith(Prefix, StringComparison.Ordinal))
                return Encoding.UTF8.GetBytes(text);
            try
            {
                return Convert.FromBase64String(trimmed.Substring(Prefix.Length));
            }
            catch { return Encoding.UTF8.GetBytes(text); }
        }
    }
}

namespace Alachisoft.NCache.SocketServer.Resp.Protocol
{
    /// <summary>
    /// The bytes the RESP wire format and the inline command form are built from.
    /// </summary>
    internal static class RespConstants
    {
        public const byte CR = (byte)'\r';
        public const byte LF = (byte)'\n';
        public const string CrLf = "\r\n";

        public const byte Space = (byte)' ';
        public const byte Tab = (byte)'\t';
        public const byte DoubleQuote = (byte)'"';
        public const byte SingleQuote = (byte)'\'';
        public const byte Backslash = (byte)'\\';
        public const byte Hyphen = (byte)'-';

        /// <summary>The first byte of each RESP2 frame type.</summary>
        public static class Markers
        {
            public const byte SimpleString = (byte)'+';
            public const byte Error = (byte)'-';
            public const byte Integer = (byte)':';
            public const byte BulkString = (byte)'$';
            public const byte MultiBulk = (byte)'*';
        }
    }
}

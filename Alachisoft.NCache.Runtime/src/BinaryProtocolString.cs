namespace Alachisoft.NCache.Runtime.BinaryProtocol
{
    /// <summary>
    /// A string with its UTF-8 byte count measured once; TotalByteCount adds the 4-byte length
    /// prefix that WriteString puts before it.
    /// </summary>
    public class BinaryProtocolString
    {
        public string StringValue { get; }

        public int ByteCount { get; }

        public int TotalByteCount => 4 + ByteCount;

        public BinaryProtocolString(string value)
        {
            StringValue = value;
            ByteCount = BinaryProtocolUtils.GetByteCountUnsafe(value);
        }
    }
}

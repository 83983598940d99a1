using System.IO;

namespace Alachisoft.NCache.Common.Util
{
    /// <summary>Hands out the memory streams payloads are decoded from.</summary>
    public static class StreamManager
    {
        public static MemoryStream GetStream()
        {
            return new MemoryStream();
        }
    }
}

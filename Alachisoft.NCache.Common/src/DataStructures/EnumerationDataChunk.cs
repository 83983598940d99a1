using System;
using System.Collections.Generic;

namespace Alachisoft.NCache.Common.DataStructures
{
    /// <summary>
    /// One chunk of an enumeration: its keys and the pointer that fetches the next.
    /// </summary>
    [Serializable]
    public class EnumerationDataChunk
    {
        public List<string> Data { get; set; }

        public EnumerationPointer Pointer { get; set; }

        public bool IsLastChunk { get; set; }
    }
}

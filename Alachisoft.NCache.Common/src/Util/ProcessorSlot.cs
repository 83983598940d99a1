using System.Threading;

namespace Alachisoft.NCache.Common.Util
{
    /// <summary>The processor the calling thread runs on, to spread striped counters over slots.</summary>
    public static class ProcessorSlot
    {
        public static int Current
        {
            get { return Thread.GetCurrentProcessorId(); }
        }
    }
}

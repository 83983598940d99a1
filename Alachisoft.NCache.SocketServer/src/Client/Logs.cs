using Alachisoft.NCache.Common.Logger;

namespace Alachisoft.NCache.Client
{
    /// <summary>A log and the levels it is written at.</summary>
    public class Logs
    {
        public ILogger NCacheLog { get; set; }

        public bool IsErrorLogsEnabled { get; set; }

        public bool IsDetailedLogsEnabled { get; set; }
    }
}

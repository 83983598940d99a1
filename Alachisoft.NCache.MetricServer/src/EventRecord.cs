/*
 * Two plain settable records share an offset string, nullable start and end times and a
 * TotalRecords count that is 1000 unless set; MetricParameter also carries Id, ConfigId and
 * SessionId strings.
 */
using System;

namespace Alachisoft.NCache.MetricServer
{
    public class MetricParameter
    {
        public string Id { get; set; }
        public string ConfigId { get; set; }
        public string SessionId { get; set; }
        public string Offset { get; set; }
        public DateTime? Start { get; set; }
        public DateTime? End { get; set; }
        public int TotalRecords { get; set; } = 1000; // set default value to 1000
    }

    public class OffsetReference
    {
        public string Offset { get; set; }
        public DateTime? Start { get; set; }
        public DateTime? End { get; set; }
        public int TotalRecords { get; set; } = 1000; // set default value to 1000
    }

}

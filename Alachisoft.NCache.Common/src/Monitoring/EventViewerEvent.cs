/*
 * Carries one event log entry's type, time, source, instance id, machine and message through the
 * compact serializer. Serialize writes these fields in one fixed order, and Deserialize reads them
 * back in that same order.
 */
using System;
using System.Diagnostics;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Common.Monitoring
{
    /// <summary>
    /// One entry of a server's event log, as the monitor lists it.
    /// </summary>
    [Serializable]
    public class EventViewerEvent : ICompactSerializable
    {
        public EventLogEntryType EventType { get; set; }
        public DateTime TimeGenerated { get; set; }
        public string Source { get; set; }
        public long InstanceID { get; set; }
        public string Machine { get; set; }
        public string Message { get; set; }

        public void Serialize(CompactWriter writer)
        {
            // The entry type travels as its int value and is cast back to the enum on read.
            writer.Write((int)EventType);
            writer.Write(TimeGenerated);
            writer.Write(Source);
            writer.Write(InstanceID);
            writer.Write(Machine);
            writer.Write(Message);
        }

        /// <summary>
        /// This method must read in exactly the order Serialize writes. A mismatch shifts every
        /// later field.
        /// </summary>
        public void Deserialize(CompactReader reader)
        {
            EventType = (EventLogEntryType)reader.ReadInt32();
            TimeGenerated = reader.ReadDateTime();
            Source = reader.ReadString();
            InstanceID = reader.ReadInt64();
            Machine = reader.ReadString();
            Message = reader.ReadString();
        }
    }
}

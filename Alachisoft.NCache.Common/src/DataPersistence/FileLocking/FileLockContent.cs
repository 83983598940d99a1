/*
 * Lock-file record serialized as JSON through data contracts: owner process id and name, timestamp
 * ticks, lock status and lock id. The two empty subclasses mark reads where nothing usable was
 * found or where another process holds the file.
 */
using System.Runtime.Serialization;

namespace Alachisoft.NCache.Common.DataPersistence.FileLocking
{
    [DataContract]
    public class FileLockContent
    {
        [DataMember]
        public long PID { get; set; }

        [DataMember]
        public long Timestamp { get; set; }

        [DataMember]
        public string ProcessName { get; set; }

        [DataMember]
        public FileLockStatus LockStatus { get; set; }

        [DataMember]
        public string LockId { get; set; }
    }

    internal class MissingFileLockContent : FileLockContent
    {
    }

    internal class OtherProcessOwnsFileLockContent : FileLockContent
    {
    }
}

/*
 * Records file paths and a start time for a file-based dependency. The names live in a
 * SizedStringCollection that sizes and writes itself, and this class only appends the start time
 * after it.
 */
using System;
using Alachisoft.NCache.Runtime.BinaryProtocol;

namespace Alachisoft.NCache.Runtime.Dependencies
{
    /// <summary>
    /// Ties an item to files on disk. Body: the file name collection, then the start time in
    /// ticks.
    /// </summary>
    public class FileDependency : CacheDependency
    {
        private readonly SizedStringCollection _fileNames = new SizedStringCollection();

        public FileDependency()
        {
        }

        public FileDependency(string[] fileNames, DateTime startAfter)
        {
            _fileNames.SetCollection(fileNames);
            // Only the Ticks of startAfter are kept, so its DateTimeKind is lost through
            // serialization.
            StartAfterTicks = startAfter.Ticks;
        }

        public string[] FileNames => _fileNames.Strings;

        public long StartAfterTicks { get; private set; }

        public override DependencyType DependencyType => DependencyType.FileDependency;

        /// <summary>
        /// The collection's own size plus 8 bytes for the long tick count: a collection sizing to
        /// 30 bytes gives 38.
        /// </summary>
        public override int TotalSize => _fileNames.TotalSize + 8;

        public override void Serialize(ref Span<byte> buffer)
        {
            _fileNames.Serialize(ref buffer);
            BinaryProtocolUtils.Write(ref buffer, StartAfterTicks);
        }

        public override void Deserialize(ref Span<byte> buffer)
        {
            _fileNames.Deserialize(ref buffer);
            StartAfterTicks = BinaryProtocolUtils.ReadLong(ref buffer);
        }
    }
}

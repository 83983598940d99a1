using System;

namespace Alachisoft.NCache.Common.Module
{
    /// <summary>
    /// Writes the chunks of one module file as they arrive.
    /// </summary>
    public interface IFileHandler : IDisposable
    {
        string FileName { get; }

        long WriteFile(string name, byte[] bytes, long position, int bucketId, bool isFileCompleted);
    }
}

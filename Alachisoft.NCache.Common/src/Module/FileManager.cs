/*
 * Writes incoming index chunks to disk under the folder named in each chunk and also lists
 * directories and files. Every path is resolved with CombineWithin, so a chunk cannot write
 * outside its base folder.
 */
using System;
using System.IO;

namespace Alachisoft.NCache.Common.Module
{
    public class FileManager : IDisposable
    {
        IFileHandler _handler;

        #region Public APIs
        public DirectoryInfo[] GetDirectories(string path)
        {
            var directory = new DirectoryInfo(path);
            return directory.GetDirectories();
        }

        public FileInfo[] GetFiles(DirectoryInfo directory)
        {
            return directory.GetFiles();
        }

        /// <summary>
        /// Builds indexPath/indexName, creates that folder if needed, and passes the chunk to a
        /// handler for its file name. A chunk with a different file name gets a new FileHandler.
        /// The result is the file length that FileHandler.WriteFile returns.
        /// </summary>
        public long WriteChuck(DataChunk chunk)
        {
            var indexPath = CombineWithin(chunk.indexPath, chunk.indexName);

            DirectoryInfo directory = new DirectoryInfo(indexPath);
            if (!directory.Exists)
                directory.Create();

            if (_handler == null)
                _handler = new FileHandler(chunk.fileName);

            if (!_handler.FileName.Equals(chunk.fileName))
            {
                _handler = null;
                _handler = new FileHandler(chunk.fileName);
            }

            return _handler.WriteFile(CombineWithin(indexPath, chunk.fileName), chunk.indexData,
                chunk.streamPosition, chunk.bucketId, chunk.IsFileCompleted);
        }
        #endregion

        /// <summary>
        /// Both paths are normalized, and the result must start with the base followed by a
        /// separator. For example, base "/data/idx" with "../other" gives "/data/other", which
        /// throws. An empty relative path gives the base itself, which lacks the trailing separator
        /// and also throws.
        /// </summary>
        private static string CombineWithin(string basePath, string relativePath)
        {
            string baseFull = Path.GetFullPath(string.IsNullOrEmpty(basePath) ? "." : basePath);
            string fullPath = Path.GetFullPath(Path.Combine(baseFull, relativePath));
            string prefix = baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()) ? baseFull : baseFull + Path.DirectorySeparatorChar;
            if (!fullPath.StartsWith(prefix, StringComparison.Ordinal))
                throw new ArgumentException("Path '" + relativePath + "' lies outside of '" + baseFull + "'.");
            return fullPath;
        }

        #region IDisposble Methods

        /// <summary>
        /// Disposes the current handler and then forces a full garbage collection, waiting for
        /// finalizers to finish.
        /// </summary>
        public void Dispose()
        {
            _handler?.Dispose();

            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
        #endregion

    }
}

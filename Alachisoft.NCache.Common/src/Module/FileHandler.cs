/*
 * Moves one file at a time through a single cached FileStream. ReadFile returns the next chunk
 * from a given offset, and IsFileFullyRead compares the file length with the position the last
 * read stopped at. WriteFile puts received bytes at a given offset and closes the stream once the
 * sender marks the file complete. FileManager keeps one handler per file name and swaps it when
 * the name changes.
 */
using System;
using System.IO;
using System.Threading;

namespace Alachisoft.NCache.Common.Module
{
    /// <summary>
    /// Holds one open stream per handler and reads or writes a file in chunks of at most CHUNK_SIZE
    /// bytes. Reads and writes both take the writer lock, since each moves the shared stream.
    /// </summary>
    public class FileHandler : IFileHandler
    {

        #region private Fields
        FileStream _fileStream;
        /// <summary>
        /// Set only by ReadFile. IsFileFullyRead compares it with the file length.
        /// </summary>
        long _currentPosition = 0;
        /// <summary>
        /// Largest number of bytes one ReadFile call returns.
        /// </summary>
        private const long CHUNK_SIZE = 102400L;
        static int _bucketId;
        private ReaderWriterLock _readerWriterLock = new ReaderWriterLock();
        private string _fileName = string.Empty;
        #endregion

        public FileHandler(string fileName)
        {
            _fileName = fileName;
        }

        #region 'IFileHandler Properties'
        public string FileName => _fileName;

        public long CurrentPosition => _currentPosition;
        #endregion

        #region 'public methods'

        /// <summary>
        /// Returns false for a null name. If the cached stream points to another file, it is
        /// replaced by a read stream on this one. The length is then compared with the position
        /// where the last ReadFile stopped.
        /// </summary>
        public bool IsFileFullyRead(string name)
        {
            if (name == null) return false;
            try
            {
                _readerWriterLock?.AcquireReaderLock(Timeout.Infinite);

                if (_fileStream == null)
                    _fileStream = new FileStream(name, FileMode.Open, FileAccess.Read);

                if (_fileStream.Name != name)
                {
                    _fileStream.Close();
                    _fileStream.Dispose();
                    _fileStream = null;
                    _fileStream = new FileStream(name, FileMode.Open, FileAccess.Read);
                }

                return (_fileStream.Length == _currentPosition);
            }
            catch (Exception)
            {

                throw;
            }
            finally
            {
                _readerWriterLock?.ReleaseReaderLock();
            }
        }

        /// <summary>
        /// Seeks to the given position and reads up to CHUNK_SIZE bytes. For example, with a
        /// 250000-byte file and position 204800, 45200 bytes are left, so the buffer holds 45200
        /// bytes and CurrentPosition becomes 250000.
        /// </summary>
        public byte[] ReadFile(string name, long position)
        {
            byte[] buffer = null;
            int bytesToRead = 0;
            try
            {
                _readerWriterLock.AcquireWriterLock(Timeout.Infinite);

                if (_fileStream == null)
                    _fileStream = new FileStream(name, FileMode.Open, FileAccess.Read);

                // The stream is reopened when it belongs to another file or the position is
                // already at the end. At the end, bytesLeft is 0, so an empty buffer comes back.
                if (_fileStream.Name != name || _fileStream.Length == position)
                {
                    _fileStream.Flush();
                    _fileStream.Close();
                    _fileStream.Dispose();
                    _fileStream = null;

                    _fileStream = new FileStream(name, FileMode.Open, FileAccess.Read);
                }

                _fileStream.Seek(position, SeekOrigin.Begin);

                long bytesLeft = _fileStream.Length - _fileStream.Position;

                if (bytesLeft > CHUNK_SIZE)
                    bytesToRead = (int)CHUNK_SIZE;
                else
                    bytesToRead = (int)bytesLeft;

                buffer = new byte[bytesToRead];

                _fileStream.Read(buffer, 0, bytesToRead);

                // Recorded under the same lock as the read, so IsFileFullyRead sees the position
                // after this chunk.
                _currentPosition = _fileStream.Position;

            }
            finally
            {
                _readerWriterLock.ReleaseWriterLock();
            }

            return buffer;
        }

        /// <summary>
        /// Writes the bytes at the given offset, flushes, and returns the file's length afterwards.
        /// For example, writing 102400 bytes at 0 to a new file returns 102400.
        /// </summary>
        public long WriteFile(string name, byte[] bytes, long position, int bucketId, bool isFileCompleted)
        {
            long streamPositionInResponse = 0;
            _readerWriterLock.AcquireWriterLock(Timeout.Infinite);
            try
            {
                // Opened only when no stream is cached, with OpenOrCreate, so the first chunk
                // creates the file. A stream that is already open is reused as it is.
                if (_fileStream == null)
                    _fileStream = new FileStream(name, FileMode.OpenOrCreate, FileAccess.Write);

                _fileStream.Seek(position, SeekOrigin.Begin);

                _fileStream.Write(bytes, 0, bytes.Length);

                _fileStream.Flush();

                streamPositionInResponse = _fileStream.Length;

                // Closing after the last chunk releases the file, so the next WriteFile call opens
                // a fresh stream.
                if (isFileCompleted)
                {
                    _fileStream.Close();
                    _fileStream.Dispose();
                    _fileStream = null;
                }
            }
            finally
            {
                _readerWriterLock.ReleaseWriterLock();
            }
            return streamPositionInResponse;
        }

        /// <summary>
        /// The field is set to null, so a second call finds no stream and does nothing.
        /// </summary>
        public void Dispose()
        {
            _fileStream?.Flush();
            _fileStream?.Close();
            _fileStream?.Dispose();
            _fileStream = null;
        }
        #endregion
    }
}

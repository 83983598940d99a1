/*
 * Sends one index file to another node in pieces during state transfer. TransferSegment holds a
 * per-segment lock while it works out how many bytes remain after the receiver's last position,
 * capped at the buffer size. It reads that many bytes from a read-only stream opened on first use
 * and stores them as a Chunck under the file name inside a StateTxfrInfo. When nothing remains, or
 * the read ends at end of file, the segment is marked Transfered. The stream stays open between
 * calls so later pieces reuse it, until Dispose closes it.
 */
using System;
using Alachisoft.NCache.Common.DataStructures.Clustered;
using Alachisoft.NCache.Extensibility.Module;
using System.IO;
using System.Threading;
using Alachisoft.NCache.Caching.Topologies;
using Alachisoft.NCache.Caching.Topologies.Clustered;

namespace Alachisoft.NCache.LuceneCachingModule
{
    internal class Segment : IDisposable
    {
        private string _fileName = string.Empty;
        private string _fileFullName = string.Empty;        
        /// <summary>
        /// This default is replaced by whatever the constructor receives.
        /// </summary>
        private long _bufferSize = 1024*50; //50KB
        private object _lock = new object();
        private SegmentStatus _status;
        private FileStream _fileStream = null;
        private ReaderWriterLock _readerWriterLock = new ReaderWriterLock();
        private bool _isTaxonomy;


        #region Properties

        public string FileName
        { get { return _fileName; } }

        public SegmentStatus status
        {
            get { return _status; }
            set { _status = value; }
        }

        public SegmentTransferStatus SegmentTransferStatus { get; set; }

        /// <summary>
        /// Returns the full name of the file specified by the filepath.
        /// </summary>
        public string FileFullName
        { get { return _fileFullName; } }

        #endregion


        internal Segment(string fileName,string fileFullName,long bufferSize,bool isTaxonomy)
        {
            this._fileName = fileName;
            this._fileFullName = fileFullName;
            this._bufferSize = bufferSize;
            this._isTaxonomy = isTaxonomy;
        }     

        internal StateTxfrInfo TransferSegment(string indexName,long lastPositionReceived, Stream stream)
        {
            try
            {
                
                HashVector transferHash = new HashVector();
                // Serialises calls, because every call seeks and reads on the same shared stream.
                lock (this._lock)
                {
                    long lenghToSend = CalculateLengthToRead(lastPositionReceived);

                    Chunck chunck = this.GetChuck(indexName, lenghToSend, lastPositionReceived);

                    // A null chunk means no bytes were left, that is, the receiver's position is
                    // at or past the file's length.
                    if (chunck == null || (chunck != null && chunck.FullyTransfered))
                    {
                        this.SegmentTransferStatus = SegmentTransferStatus.Transfered;
                    }
                    
                    // The entry is stored even when the chunk is null, so the receiver still gets
                    // the file name.
                    transferHash[this.FileName] = chunck;
                    // The length reported here is the planned length, which may differ from the
                    // bytes actually read if they were trimmed below.
                    return new StateTxfrInfo(transferHash, false, lenghToSend,stream, DataType.KEYLIST); 
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
        //Get the data to be sent on to the other node. Sets the FullyTransfered flag if entire file is sent
        private Chunck GetChuck(string indexName, long length, long lastPositionReceived)
        {     
            Chunck chunck = null;
            if (length > 0)
            {
                byte[] data = new byte[length];              
                try
                {
                    _fileStream.Seek(lastPositionReceived, SeekOrigin.Begin);                   
                    // Trims the read when the file is now shorter than the planned length allows.
                    if(_fileStream.Position + length > _fileStream.Length)
                    {                        
                        length = _fileStream.Length - _fileStream.Position;                        
                    }
                    
                    if (_fileStream.CanRead)
                    {                        
                        _fileStream.Read(data, 0, (int)length);                        
                    }
                    // FullyTransfered is true when this read leaves the stream at the end of the
                    // file. Example: with a 120KB file and a 50KB buffer, the pieces cover 0–50KB,
                    // 50–100KB and 100–120KB, and only the third is marked fully transferred.
                    chunck = new Chunck { FileName = FileName, IndexName=indexName, Data = data, FullyTransfered = (_fileStream.Length == _fileStream.Position),ActualFileLength = _fileStream.Length,IsTaxonomy =_isTaxonomy };
                                  
                }
                catch (Exception)
                {
                    throw;                    
                } 
            }
            return chunck;
        }
        //Calculate length to be Read from the file.
        private long CalculateLengthToRead(long lastPositionReceived)
        {
            long length = 0;            
            try
            {                
                // FileShare.ReadWrite lets other handles keep writing the file while this stream
                // reads it.
                if(_fileStream == null )
                    _fileStream = new FileStream(FileFullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                else if(_fileStream.Name != FileFullName)
                {
                    // When the stream's name differs from FileFullName, the stream is reopened and
                    // the remaining length is counted from offset 0. The reset applies only to the
                    // length computed here.
                    _fileStream.Close();
                    _fileStream.Dispose();
                    _fileStream = new FileStream(FileFullName,FileMode.Open,FileAccess.Read,FileShare.ReadWrite);
                    lastPositionReceived = 0;
                }
             
                long positionLeftToRead = 0;
                // If the receiver is already at or beyond the end, nothing remains to read and the
                // length stays 0.
                if (_fileStream.Length > lastPositionReceived)
                {
                    positionLeftToRead = _fileStream.Length - lastPositionReceived;                    
                }

                // Caps the read at the buffer size. Example: a 120KB file with the position at
                // 100KB and a 50KB buffer leaves 20KB, so 20KB is read.
                if ((_bufferSize) > (positionLeftToRead))
                {
                    length = positionLeftToRead;
                }
                else
                {
                    length =_bufferSize;
                }                
            }
            catch (Exception e)
            { 
                throw e;            
            }
            return length;
        }
        #region IDisposable Members

        /// <summary>
        /// Releases the stream. A later TransferSegment call would open the file again.
        /// </summary>
        public void Dispose()
        {
            if (_fileStream != null)
            {
                _fileStream.Dispose();
                _fileStream = null;
            }
        }

        #endregion
    }
    internal enum SegmentStatus
    {
        INACTIVE, ACTIVE
    }
    internal enum SegmentTransferStatus
    {
        /// <summary>
        /// Within this code, only Transfered is ever assigned, by TransferSegment.
        /// </summary>
        ToBeTransfered, UnderTransfer, Transfered
    }
}

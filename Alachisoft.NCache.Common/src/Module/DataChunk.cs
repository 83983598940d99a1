using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Common.Module
{
    /// <summary>
    /// Area where a chunk of Lcuene Index file bytes are stored
    /// </summary>
    public class DataChunk : ICompactSerializable
    {
        #region 'Module Properties'

        // Name of the actual index used in CreateSearchIndex API
        public string indexName;

        // Server/Host name of the Destination Node
        public string server;

        // Full path of the Lucene Index Bucket
        public string indexPath;

        // Id of the Lucene Index Bucket
        public int bucketId;

        // Actual Bytes of Lucene Index File
        public byte[] indexData;

        // When the file read operation complete, and no file data left to read
        public bool IsFileCompleted;

        // Name of the Lucene Index File, file on OS
        public string fileName;

        // Stream position of the file.
        public long streamPosition;

        /// <summary>
        /// 102400 bytes (100 KB) is the same chunk size that FileHandler uses as CHUNK_SIZE.
        /// </summary>
        public int MAX_Size = 102400;

        public DataChunk() { }

        public void InitializeChunk(byte[] buffer, int bucketId, string fileName, string server, string indexName, string indexPath,long positon)
        {
            // The buffer allocated below is replaced straight away, so indexData ends up
            // referencing the caller's array and not a copy of it.
            indexData = null;

            indexData = new byte[buffer.Length];

            indexData = buffer;

            this.bucketId = bucketId;

            // Every new chunk starts with IsFileCompleted false; the sender must set it on the
            // last chunk so the receiver closes the file.
            IsFileCompleted = false;

            this.fileName = fileName;

            this.server = server;

            this.indexName = indexName;

            this.indexPath = indexPath;

            this.streamPosition = positon;
        }
        #endregion

        #region 'ICompactSerialize'

        public void Deserialize(CompactReader reader)
        {
            // Indication for destination node of file read complete
            IsFileCompleted = reader.ReadBoolean();

            // Name of Destination server to create Lucene Index Directory
            server = reader.ReadObject() as string;

            // Full path of Lucne Index Bucket
            indexPath = reader.ReadObject() as string;

            // Name of Lucene Index
            indexName = reader.ReadObject() as string;

            // Bucket Id of the Lucene Index Bucket
            bucketId = reader.ReadInt32();

            // Lucne Index File Name
            fileName = reader.ReadObject() as string;

            // Actual Chunk Bytes
            indexData = reader.ReadObject() as byte[];
            // The stream position tells the receiver where to seek before writing, so chunks can
            // be applied by offset.
            streamPosition = reader.ReadInt64();
        }

        public void Serialize(CompactWriter writer)
        {
            // The write order must mirror Deserialize field by field: flag, server, path, name,
            // id, file name, bytes, position.
            writer.Write(IsFileCompleted);
            writer.WriteObject(server);
            writer.WriteObject(indexPath);
            writer.WriteObject(indexName);
            writer.Write(bucketId);
            writer.WriteObject(fileName);
            writer.WriteObject(indexData);
            writer.Write(streamPosition);
        }


        #endregion
    }
}

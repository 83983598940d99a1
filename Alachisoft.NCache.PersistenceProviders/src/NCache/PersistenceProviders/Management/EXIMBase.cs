using Alachisoft.NCache.Common.DataPersistence;
using Alachisoft.NCache.Common.Enum;
using System;
using System.Collections.Generic;
using System.IO;
namespace Alachisoft.NCache.PersistenceProviders.Management
{
    /// <summary>
    /// Base for the file format used by export and import; each subclass supplies the extension,
    /// the reading and writing of document chunks, and the access checks.
    /// </summary>
    public abstract class EXIMBase :IDisposable
    {
        public int ChunkSize = 1000;
        public string countKey = "data-count";
        public string encryptionKey = "Encryption-Info";

        private const string TEST_CONNECTION_INFO = "TestConnectionInfo";

        private string _testConnectionInfo = string.Empty;

        public abstract string Extension { get; }
        public abstract void Write(string filePath, List<JSONDocument> docList, CSVConfig csvConfig, bool isLast = false);
        public abstract IEnumerable<List<JSONDocument>> ReadData(string filePath,
            EncryptionConfiguration _cacheEncryptionConfig, String cacheId, bool readingMetadata = false);
        public abstract long ReadCount(string filePath, CSVConfig csvConfig);
        public abstract EXIMFormat ValidateReadAccess(string filePath);
        public abstract void ValidateWriteAccess(string baseDirectoryPath);
        public abstract string GetTmpFilePath(string directory, string fileName);
        public abstract void ChangeFileType(string path);
        public abstract void Dispose();
        public string AddExtension(string path,bool addTmp=false)
        {
            string extenstion = this.Extension;
            string fileExtension = Path.GetExtension(path);
            if (addTmp)
                extenstion = ".tmp";

            // A path ending in neither ".json" nor the wanted extension gets the extension appended;
            // one ending in ".json" is
            // kept only if that matches the wanted extension, else it throws. With addTmp the
            // wanted extension is ".tmp", so a ".json" path then always throws.
            if (!path.EndsWith(".json") && !fileExtension.ToLower().Equals(extenstion))
                path += extenstion;
            else if (fileExtension.ToLower().Equals(extenstion))
                path = Path.ChangeExtension(path, extenstion);
            else
                throw new Exception("Invalid file extension.It should be '" + this.Extension + "'");

            return path;
        }
    }
}

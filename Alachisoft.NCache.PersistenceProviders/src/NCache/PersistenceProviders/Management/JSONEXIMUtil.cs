/*
 * Exports cache records to JSON files and reads them back for import. During export, WriteUserData
 * is called repeatedly for each data type. Each JsonUserData buffers items in a JArray, and each
 * call appends that buffer to the type's file with its brackets trimmed, so the chunks form one
 * array that the last call closes. The files start at paths from GetTmpFilePath, and
 * ChangeAllFileExtensions later renames them to .json. During import, ReadData streams objects out
 * of a file, rebuilds each record's payload into its user object, and yields the records in chunks
 * that keep datasets apart.
 */
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.DataPersistence;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.DataPersistence.Serialization;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Alachisoft.NCache.PersistenceProviders.Management
{
    /// <summary>
    /// State for single-file export lives in writer, which Write and Dispose use; state for
    /// per-type export lives in the JsonUserData objects the caller passes in.
    /// </summary>
    public class JSONEXIMUtil : EXIMBase
    {
        private StreamWriter writer;
        private string _extension = ".json";
        public JSONEXIMUtil() : base() { }

        public override string Extension
        {
            get
            {
                return _extension;
            }
        }

        /// <summary>
        /// Closes the writer of every type; types that never got a writer, and so have a null
        /// Writer, are skipped.
        /// </summary>
        public void CloseStreams(ref IDictionary<string, JsonUserData> userDataTypes)
        {
            foreach (var item in userDataTypes)
            {
                item.Value.Writer?.Close();
            }
        }
      
        /// <summary>
        /// Flushes the buffered items of every type to that type's own file, and gives a type its
        /// file path on its first write. With isLast set, each file also gets its closing bracket
        /// and its writer is closed.
        /// </summary>
        public  void WriteUserData(string path, ref IDictionary<string, JsonUserData> userDataTypes, bool isLast = false)
        {
            foreach (var item in userDataTypes)
            {
                if(string.IsNullOrEmpty(item.Value.FilePath))
                    item.Value.FilePath = GetTmpFilePath(path, item.Key);

                WriteUserData(item.Value.FilePath, item.Value, isLast);
                // Clearing the buffer after each write keeps the next call from writing the same
                // items again.
                item.Value.JSONArray.Clear();
            }
        }


        /// <summary>
        /// Renames each type's file to the same name with the .json extension, so every entry must
        /// already have a file path and a file on disk.
        /// </summary>
        public void ChangeAllFileExtensions(IDictionary<string, JsonUserData> userDataTypes)
        {
            foreach (var item in userDataTypes)
            {
                File.Move(item.Value.FilePath, Path.ChangeExtension(item.Value.FilePath, ".json"));
            }
        }
        /// <summary>
        /// Appends one buffered chunk to the type's file. The writer is created on first use and
        /// stays open across calls, which is how successive chunks land in the same file.
        /// </summary>
        public  void WriteUserData(string filePath, JsonUserData jsonUserData, bool isLast = false)
        {
            if (jsonUserData.Writer == null)
                jsonUserData.Writer = new StreamWriter(filePath);


            // Position is a reliable sign of earlier output only because every branch below
            // flushes after writing.
            jsonUserData.Writer.BaseStream.Seek(jsonUserData.Writer.BaseStream.Position, SeekOrigin.Begin);
            string item = jsonUserData.JSONArray.ToString();
            // The closing bracket is written only if something was written before or is buffered
            // now; a last call with nothing written and nothing buffered falls to the else branch
            // and writes no "]".
            if (isLast && (jsonUserData.Writer.BaseStream.Position > 0 || jsonUserData.JSONArray.Count > 0))
            {
                //if jsonarray has some elements, then write it before closing the array
                if (jsonUserData.JSONArray.Count > 0)
                {
                    // JSONArray.ToString() gives indented text that starts with "[" and ends with
                    // a newline and "]". The first chunk keeps "[" and drops NewLine.Length + 1
                    // trailing characters; later chunks also drop the leading "[" and get a comma
                    // in front. For object A and then object B written in separate calls, the file
                    // holds "[" NL "  A", then "," NL "  B", and the last call adds NL "]".
                    if (jsonUserData.Writer.BaseStream.Position == 0)
                    {
                        //It means file is fresh open
                        item = item.Substring(0, item.Length - (Environment.NewLine.Length + 1));
                    }
                    else
                    {
                        //make comma for valid json
                        item = "," + item.Substring(1, item.Length - (Environment.NewLine.Length + 2));
                    }
                    jsonUserData.Writer.Write(item);
                    jsonUserData.Writer.Flush();
                }

                //Last set was not sent to write because chunks were not filled completely
                string lastclosebrace = Environment.NewLine + "]";
                // WriteLine puts the closing bracket on its own line after the last item and ends
                // the file with a newline.
                jsonUserData.Writer.WriteLine(lastclosebrace);
                jsonUserData.Writer.Flush();

                jsonUserData.Writer.Close();
            }
            else
            {
                // In this branch an empty buffer writes nothing, and the array is left open for
                // the next call.
                if (jsonUserData.JSONArray.Count > 0)
                {
                    if (jsonUserData.Writer.BaseStream.Position == 0)
                    {
                        //It means file is fresh open
                        item = item.Substring(0, item.Length - (Environment.NewLine.Length + 1));
                    }
                    else
                    {
                        //make comma for valid json
                        item = "," + item.Substring(1, item.Length - (Environment.NewLine.Length + 2));
                    }
                    jsonUserData.Writer.Write(item);
                    jsonUserData.Writer.Flush();
                }
            }

        }


        /// <summary>
        /// Writes the whole list to filePath as one indented JSON array in a single call. The
        /// writer is closed in finally, so it is closed even when serialization throws.
        /// </summary>
        public override void Write(string filePath, List<JSONDocument> exportDocuments, CSVConfig csvConfig, bool isLast = false)
        {
            if (writer == null)
                writer = new StreamWriter(filePath);

            try
            {
                writer.BaseStream.Seek(writer.BaseStream.Position, SeekOrigin.Begin);
                string jsonArray = Newtonsoft.Json.JsonConvert.SerializeObject(exportDocuments, Newtonsoft.Json.Formatting.Indented);
                writer.Write(jsonArray);

                writer.Flush();
            }
            finally { writer.Close(); }
        }

        /// <summary>
        /// Loads the whole file as a list of JSONDocument. The first document must carry countKey
        /// with a Data value that parses as a long, otherwise the method throws. A file that
        /// deserializes to null gives 0.
        /// </summary>
        public override long ReadCount(string filePath, CSVConfig csvConfig)
        {
            long count = 0;
            using (Stream s = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                using (var streamReader = new StreamReader(s))
                {
                    using (var jsonReader = new Newtonsoft.Json.JsonTextReader(streamReader))
                    {
                        var docs = new Newtonsoft.Json.JsonSerializer().Deserialize<List<JSONDocument>>(jsonReader);
                        if (docs != null)
                        {
                            if (docs[0].Key.Equals(countKey))
                                count = long.Parse(docs[0].Data);
                            else
                                throw new Exception("Data count does not exist in file");
                        }

                        s.Close();
                    }
                }
            }

            return count;
        }

        /// <summary>
        /// Streams the records of one exported file without loading it whole, and yields them in
        /// chunks that never mix datasets. The same list instance is yielded every time and is
        /// cleared when the caller asks for the next chunk, so the caller must finish with a chunk,
        /// or copy it, before moving on. With readingMetadata set, payloads are not rebuilt and a
        /// record's Data is taken as a plain string.
        /// </summary>
        public override IEnumerable<List<JSONDocument>> ReadData(string filePath, Common.DataPersistence.EncryptionConfiguration cacheEncryptionConfig, string cacheId, bool readingMetadata)
        {
            List<JSONDocument> documentsChunk = new List<JSONDocument>();
            string datasetID = string.Empty;

            using (Stream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                using (var streamReader = new StreamReader(stream))
                {
                    using (var jsonReader = new Newtonsoft.Json.JsonTextReader(streamReader))
                    {
                        // Lets the reader accept more than one top-level JSON value in the file.
                        jsonReader.SupportMultipleContent = true;
                        var serializer = new Newtonsoft.Json.JsonSerializer();
                        while (jsonReader.Read())
                        {
                            if (jsonReader.TokenType == Newtonsoft.Json.JsonToken.StartObject)
                            {
                                // Only start-of-object tokens are handled. ReadFrom consumes the
                                // whole object, nested members included, so the loop next sees the
                                // token after it, and the tokens of the enclosing array are passed
                                // over.
                                var jsonItem = (Newtonsoft.Json.Linq.JObject)Newtonsoft.Json.Linq.JToken.ReadFrom(jsonReader);
 
                                if(!readingMetadata)
                                    InjectPayloadInJSON(jsonItem, cacheEncryptionConfig, cacheId);



                                JSONDocument jsonDoc;
                                // A record with an Entry member keeps that member as Data.
                                // Otherwise Data comes from the record's Data member: its raw
                                // string when reading metadata, or its re-serialized JSON text
                                // otherwise.
                                if (jsonItem.ContainsKey("Entry"))
                                    jsonDoc = new JSONDocument() { Key = jsonItem.GetValue("Key").ToString(), DatasetID = jsonItem.GetValue("DatasetID").ToString(), Data = Newtonsoft.Json.JsonConvert.SerializeObject(jsonItem["Entry"]) };
                                else
                                    jsonDoc = new JSONDocument() { Key = jsonItem.GetValue("Key").ToString(), DatasetID = jsonItem.GetValue("DatasetID").ToString(), Data = readingMetadata ? jsonItem.GetValue("Data").Value<string>() : Newtonsoft.Json.JsonConvert.SerializeObject(jsonItem["Data"]) };

                                //if this is very first record then make DatasetId equal to jsonDoc.DatasetID.
                                if (string.IsNullOrEmpty(datasetID))
                                    datasetID = jsonDoc.DatasetID;

                                //if else cases works to controll how records are flushed in params to outside so that they can be saved to cache.
                                if (!string.Equals(datasetID, jsonDoc.DatasetID))
                                {
                                    //If it is a new dataset chunk then yield return current data, and make datasetId equal to jsonDoc.DatasetID
                                    yield return documentsChunk;
                                    // The record that started the new dataset becomes the first
                                    // item of the next chunk.
                                    documentsChunk.Clear();
                                    datasetID = jsonDoc.DatasetID;
                                    documentsChunk.Add(jsonDoc);
                                }
                                else if (documentsChunk.Count > ChunkSize)
                                {
                                    // The size check runs before the add, so a chunk is yielded
                                    // only once it holds ChunkSize + 2 items. With ChunkSize 2,
                                    // items 1 to 3 are added at counts 0, 1 and 2; the fourth,
                                    // seen at count 3, is added and the chunk of 4 is yielded.
                                    documentsChunk.Add(jsonDoc);
                                    //If it is old dataset but chunk size is completed, add to chunk and wait for it to flush
                                    yield return documentsChunk;
                                    documentsChunk.Clear();
                                }
                                else
                                {
                                    documentsChunk.Add(jsonDoc);
                                }
                            }
                        }
                        // Whatever remains after the last object, such as a dataset's final
                        // partial chunk, is yielded once; a file with no objects yields nothing.
                        if (documentsChunk.Count > 0)
                            yield return documentsChunk;
                    }

                }
            }
        }
        /// <summary>
        /// If the binary object is of byte [], then its serialized contect contains serialzied byte array with payload. To recover byte[] from that serialized object 
        /// we need to UserBinaryObject.CreateUserBinary, and for string based userobject just extract User object from JObject.
        /// </summary>
        private void InjectPayloadInJSON(JObject cacheItemWithMetadata, EncryptionConfiguration cacheEncryptionConfig, string cacheId)
        {
            //First Inject it in entry     
            var payloadSection = cacheItemWithMetadata.SelectToken("Data") as JObject;    
            // The bitset read from the record tells ExtractPayloadFromJson whether the payload is
            // raw bytes or JSON text.
            BitSet bitset;
            // Extracted data-structure items keep their flags and user object under Data.Entry.
            // The rebuilt payload becomes a SmallUserBinaryObject, which is serialized with
            // PersistenceStoreSerializer and parsed back so it can sit in the JSON tree as
            // UserObject.
            if (payloadSection.ContainsKey("Entry"))  //If it is extracteditem in Datastructures
            {
                var entry = payloadSection.SelectToken("Entry") as JObject;
                bitset = new BitSet(entry.Value<byte>("Bitset"));
                var userBinaryObject = Common.Caching.SmallUserBinaryObject.CreateUserBinaryObject(ExtractPayloadFromJson(cacheItemWithMetadata, cacheEncryptionConfig, bitset, cacheId));
                JToken userObject = JToken.Parse(PersistenceStoreSerializer.SerializeData(userBinaryObject));
                entry["UserObject"] = userObject;
            }
            else //if it is an item in cache
            {
                // Type is stored as a string. Records of any other entry type are left as read,
                // including their top-level payload member, because the method returns before the
                // removal below.
                if ((byte)int.Parse((string)payloadSection.GetValue("Type")) != (byte)Common.Caching.EntryType.PersistedCacheEntry) // If its Type is not CacheEntry, then return
                    return;
 
                var data = payloadSection.SelectToken("Data") as JObject;
                // For a cache entry the flags sit at Data.Data.Flag.Data, and the rebuilt user
                // object replaces Data.Data.Value.
                bitset = new BitSet(data["Flag"].Value<byte>("Data"));
                JToken value = JToken.Parse(PersistenceStoreSerializer.SerializeData(Common.Caching.UserBinaryObject.CreateUserBinaryObject(ExtractPayloadFromJson(cacheItemWithMetadata, cacheEncryptionConfig, bitset, cacheId))));
                data["Value"] = value;
            }
            // The top-level payload is removed only after it has been copied into the entry, so
            // the record handed on holds the data once.
            cacheItemWithMetadata.Remove("payload");
        }
        /// <summary>
        /// Turns the record's top-level payload into bytes. When the byte-data flag is clear, the
        /// payload is serialized to JSON text and taken as UTF-8; when it is set, Json.NET converts
        /// the token to byte[]. When an encryption configuration is given, the bytes go through
        /// EncryptionMgr.Encryption with the cache id before being returned.
        /// </summary>
        private byte[] ExtractPayloadFromJson(JObject cacheItemWithMetadata, EncryptionConfiguration cacheEncryptionConfig, BitSet bitset, string cacheId)
        {

            byte[] payload;
            if (!isByteData(bitset))
                payload = Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(cacheItemWithMetadata["payload"]));
            else
            {
                payload = cacheItemWithMetadata["payload"].ToObject<byte[]>();

            }
            if (cacheEncryptionConfig != null)
            {
                payload = Security.Encryption.EncryptionMgr.Encryption(payload, cacheId);

            }
            return payload;
        }
        /// <summary>
        /// The flag with value 128 marks a payload stored as a byte array.
        /// </summary>
        private bool isByteData(BitSet bitset)
        {
            return bitset.IsBitSet(128);
        }

    
        /// <summary>
        /// Disposes only the writer that Write uses; the per-type writers in JsonUserData are
        /// closed through CloseStreams or a last WriteUserData call.
        /// </summary>
        public override void Dispose()
        {
            writer?.Dispose();
        }

        /// <summary>
        /// Opens the first file in the directory with read sharing and reads one line, so any I/O
        /// error propagates and an empty directory makes the [0] index throw. On success it returns
        /// JSON regardless of the file's content.
        /// </summary>
        public override EXIMFormat ValidateReadAccess(string filePath)
        {
            if (!Directory.Exists(filePath))
                throw new Exception("The specified directory '" + filePath + "' does not exist");

            using (Stream s = new FileStream((Directory.GetFiles(filePath)[0]), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                using (var streamReader = new StreamReader(s))
                {
                    streamReader.ReadLine();
                }
                s.Close();
            }
            return EXIMFormat.JSON;
        }



        /// <summary>
        /// Proves the directory is writable by creating and deleting a file named testFile in it;
        /// an existing file of that name is deleted without being recreated. Only access-denied and
        /// missing-directory errors are turned into messages, and other errors pass through.
        /// </summary>
        public override void ValidateWriteAccess(string baseDirectoryPath)
        {
            try
            {
                var tmpPath = Path.Combine(baseDirectoryPath, "testFile");

                if (!File.Exists(tmpPath))
                    File.Create(tmpPath).Close();
                File.Delete(tmpPath);
            }
            catch (UnauthorizedAccessException)
            {
                throw new Exception("Access to the path " + baseDirectoryPath + " is denied.");
            }
            catch (DirectoryNotFoundException)
            {
                throw new Exception("Could not find a part of the path '" + baseDirectoryPath + "'");
            }
        }

        /// <summary>
        /// Throws if a file already exists at the path AddExtension builds with either flag value,
        /// and otherwise returns the path built with true.
        /// </summary>
        public override string GetTmpFilePath(string directory, string fileName)
        {
            string existingPath = Path.Combine(directory, AddExtension(fileName, false));
            if (File.Exists(existingPath))
                throw new Exception("The file '" + existingPath + "' already  exists");

            string path = Path.Combine(directory, AddExtension(fileName, true));

            if (File.Exists(path))
                throw new Exception("The file '" + path + "' already exists");

            return path;
        }

        /// <summary>
        /// Renames the file to the same name with this format's extension.
        /// </summary>
        public override void ChangeFileType(string path)
        {
            File.Move(path, Path.ChangeExtension(path, Extension));
        }
    }

    /// <summary>
    /// Export state for one data type, kept across WriteUserData calls. It holds the items buffered
    /// since the last write, the writer that stays open on the type's file, and that file's path,
    /// which stays null until the first write.
    /// </summary>
    public class JsonUserData
    {
        public JArray JSONArray { get; set; }
        private StreamWriter writer;
        public StreamWriter Writer
        {
            get { return writer; }
            set { writer = value; }
        }

        private string filePath;

        public string FilePath
        {
            get { return filePath; }
            set { filePath = value; }
        }
    }
}

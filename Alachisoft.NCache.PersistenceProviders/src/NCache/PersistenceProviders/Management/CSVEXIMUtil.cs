/*
 * Exports and imports cache records as delimited text: a header row of Key, DatasetID and Data,
 * then one row per JSONDocument. Files are read back in chunks that never mix dataset IDs. Write
 * keeps one StreamWriter open across the calls of an export, so the first call fixes the target
 * file and a call with isLast closes it; Dispose releases the writer if that call never came. The
 * validation helpers probe a path before import or export, and the path from GetTmpFilePath is
 * later renamed to the .csv extension by ChangeFileType.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Common.DataPersistence;
namespace Alachisoft.NCache.PersistenceProviders.Management
{
    public class CSVEXIMUtil : EXIMBase
    {
        private string _extension = ".csv";
        /// <summary>
        /// Created by the first Write call and reused by later ones, whose filePath argument is not
        /// consulted.
        /// </summary>
        StreamWriter writer;
        public CSVEXIMUtil()
        {

        }

        public override string Extension
        {
            get
            {
                return _extension;
            }
        }

        public override void Write(string filePath, List<JSONDocument> docList, CSVConfig csvConfig, bool isLast = false)
        {
            var delimeter = CSVConfig.GetDelimeterValue(csvConfig.ColumnDelimeter);
            var newLine = CSVConfig.GetDelimeterValue(csvConfig.RowDelimeter);

            // Using the same delimiter for rows and columns is rejected before any file is opened.
            if (csvConfig.ColumnDelimeter.Equals(csvConfig.RowDelimeter))
            {
                throw new ArgumentException("ColumnDelimeter and RowDelimeter cannot be same");
            }
            // On the first call the writer is created and execution falls through to write this
            // batch, so isLast has no effect on that call.
            if (writer == null)
            {
                writer = new StreamWriter(filePath);
                writer.NewLine = newLine;
            }
            else if (isLast)
            {
                // The final call seeks to the start of the file, writes a header plus only the
                // first document of this batch over what is there, then closes the writer.
                if (docList.Count > 0)
                {
                    writer.BaseStream.Seek(0, SeekOrigin.Begin);
                    string val = string.Empty;
                    val += CreateHeaderString(newLine, delimeter);
                    val += CreateValueString(docList[0], newLine, delimeter);
                    writer.Write(val);
                    writer.Flush();
                }
                writer?.Close();
                return;
            }

            writer.BaseStream.Seek(writer.BaseStream.Position, SeekOrigin.Begin);
            string data = string.Empty;
            if (docList.Count > 0)
            {
                // The header is added only while the stream is still at position 0, which is the
                // first non-empty batch.
                if (writer.BaseStream.Position == 0)
                {
                    data += CreateHeaderString(newLine, delimeter);
                }
                foreach (var item in docList)
                {
                    data += CreateValueString(item, newLine, delimeter);
                }
                writer.Write(data);
                writer.Flush();
            }
        }
        public override long ReadCount(string filePath, CSVConfig csvConfig)
        {
            long countKeys = 0;
            using (Stream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                using (StreamReader reader = new StreamReader(fs))
                {
                    {
                        reader.ReadLine();
                        // The line after the header must be the count row. It needs three columns,
                        // the first equal to countKey, and its third column is parsed as an Int64
                        // and returned.
                        string[] values = reader.ReadLine().Split(new[] { CSVConfig.GetDelimeterValue(csvConfig.ColumnDelimeter) }, StringSplitOptions.None);
                        if (values.Length != 3)
                        {
                            throw new Exception("Data has become corrupt.It doesn't contain three columns");
                        }
                        else if (!values[0].Equals(countKey))
                        {
                            throw new Exception("Data count does not exist in file");
                        }
                        else
                        {
                            countKeys = Int64.Parse(values[2]);
                        }
                        fs.Close();
                        return countKeys;
                    }
                }
            }
        }
        public override IEnumerable<List<JSONDocument>> ReadData(string filePath, EncryptionConfiguration _cacheEncryptionConfig, String cacheId, bool readingMetadata = false)
        {
            List<JSONDocument> documentsChunk = new List<JSONDocument>();
            using (Stream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                using (StreamReader reader = new StreamReader(fs))
                {
                    string datasetID = string.Empty;
                    string recordLineRead = reader.ReadLine();
                    // The header names the three columns, so the text between its first two names is
                    // the column delimiter the file was written with.
                    string delimeter = "\t";
                    // Example: the header "Key;DatasetID;Data" has DatasetID at index 4, so the
                    // delimiter is the single character ";" at index 3. Without a recognisable
                    // header, tab is used.
                    if (recordLineRead != null && recordLineRead.StartsWith("Key") && recordLineRead.IndexOf("DatasetID") > 3)
                        delimeter = recordLineRead.Substring(3, recordLineRead.IndexOf("DatasetID") - 3);
                    {
                        while (!reader.EndOfStream)
                        {
                            recordLineRead = reader.ReadLine();
                            // Limiting the split to three parts keeps any delimiter inside the
                            // Data column as part of the data.
                            string[] columnItems = recordLineRead.Split(new[] { delimeter }, 3, StringSplitOptions.None);
                            if (columnItems.Length != 3)
                            {
                                throw new Exception("Data has become corrupt.It doesn't contain three columns");
                            }

                            if (string.IsNullOrEmpty(datasetID)) datasetID = columnItems[1];
                            // When the dataset ID changes, the current chunk is yielded before the
                            // record with the new ID is added, so each chunk holds one dataset
                            // only.
                            if (!datasetID.Equals(columnItems[1]))
                            {
                                // The same list is yielded every time and cleared once the caller
                                // asks for the next chunk, so a caller must use or copy a chunk
                                // before advancing.
                                yield return documentsChunk;
                                documentsChunk.Clear();
                                datasetID = columnItems[1];
                                documentsChunk.Add(new JSONDocument(columnItems[0], columnItems[1], columnItems[2]));
                            }
                            else if (documentsChunk.Count > ChunkSize)
                            {
                                documentsChunk.Add(new JSONDocument(columnItems[0], columnItems[1], columnItems[2]));
                                yield return documentsChunk;
                                documentsChunk.Clear();
                            }
                            else
                            {
                                documentsChunk.Add(new JSONDocument(columnItems[0], columnItems[1], columnItems[2]));
                            }

                        }
                        // Records left after the loop form the last chunk. A file with only a
                        // header yields nothing.
                        if (documentsChunk.Count > 0)
                        {
                            yield return documentsChunk;
                        }
                    }
                }
            }
        }
        public override EXIMFormat ValidateReadAccess(string filePath)
        {
            // A directory path is rejected up front with a message about the missing file name.
            if (Directory.Exists(filePath))
            {
                throw new Exception("The specified path '" + filePath + "' does not contain a file name");
            }

            var format = MigrationUtil.ValidateExtension(filePath);

            // Shared read/write access lets a file that is still open elsewhere be validated. A
            // missing or unreadable file makes the open or the read throw.
            using (Stream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                using (StreamReader reader = new StreamReader(fs))
                {
                    {
                        reader.ReadLine();
                    }
                }
                fs.Close();
            }
            return format;
        }
        public override void ValidateWriteAccess(string baseDirectoryPath)
        {
            try
            {
                // Creates and deletes a probe file named testFile to prove the directory is
                // writable; an existing file with that name is deleted too.
                string filePath = Path.Combine(baseDirectoryPath, "testFile");
                if (!File.Exists(filePath))
                {
                    File.Create(filePath).Close();
                }
                File.Delete(filePath);
            }
            catch (UnauthorizedAccessException)
            {
                // Known failures are rethrown as plain exceptions naming the directory. Other IO
                // errors propagate unchanged.
                throw new Exception("Access to the path " + baseDirectoryPath + " is denied.");
            }
            catch (DirectoryNotFoundException)
            {
                {
                    throw new Exception("Could not find a part of the path '" + baseDirectoryPath + "'");
                }
            }
        }
        public override string GetTmpFilePath(string directory, string fileName)
        {
            // Both names that AddExtension produces for fileName, with the flag false and then
            // true, must be free; the second name is returned.
            string path = Path.Combine(directory, AddExtension(fileName, false));
            if (File.Exists(path))
            {
                throw new Exception("The file '" + path + "' already  exists");
            }
            else
            {
                path = Path.Combine(directory, AddExtension(fileName, true));
                if (File.Exists(path))
                {
                    throw new Exception("The file '" + path + "' already exists");
                }
            }

            return path;
        }
        public override void ChangeFileType(string path)
        {
            // Replaces whatever extension the path has with .csv. File.Move throws if a file with
            // that name already exists.
            System.IO.File.Move(path, Path.ChangeExtension(path, Extension));
        }
        public override void Dispose()
        {
            writer?.Dispose();
        }
        private string CreateHeaderString(string rowDelim, string columnDelim)
        {
            // ReadData parses this exact layout to recover the column delimiter from the first
            // line.
            return "Key" + columnDelim + "DatasetID" + columnDelim + "Data" + rowDelim;
        }
        private string CreateValueString(JSONDocument jsonDocument, string rowDelim, string columnDelim)
        {
            // Fields are written without quoting or escaping, and ReadData relies on Data being
            // the last column.
            return jsonDocument.Key + columnDelim + jsonDocument.DatasetID + columnDelim + jsonDocument.Data + rowDelim;
        }
    }
}

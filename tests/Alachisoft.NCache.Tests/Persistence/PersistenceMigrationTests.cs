/*
 * Exercises the migration utilities on LiteDB stores in a per-test temp folder. One test writes
 * meta-info into a source store, exports it as JSON through a polled job, imports it into a second
 * store and reads it back. Other tests round-trip documents through CSVEXIMUtil with tab and comma
 * column delimiters, and check that an export folder is reported as JSON. Stores are registered
 * with CreateStore for cache "democache" and opened with Open using the raw connection string
 * _root + ";;". Export and import take that string encrypted and Base64-encoded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.DataPersistence;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.PersistenceProviders;
using Alachisoft.NCache.PersistenceProviders.Management;
using Alachisoft.NCache.Runtime.DataPersistence;
using Xunit;

namespace Alachisoft.NCache.Tests.Persistence
{
    public class PersistenceMigrationTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "nc-migrate-" + Guid.NewGuid().ToString("N"));

        public PersistenceMigrationTests() => Directory.CreateDirectory(_root);

        public void Dispose() => Directory.Delete(_root, true);

        /// <summary>
        /// Registers the store with "democache" as its cache; the returned handler is not needed.
        /// </summary>
        private void CreateStore(string store) => PersistenceProviderFactory.CreatePersistenceProviderHandler(true, store, PersistenceProviderType.LiteDB,
            new Hashtable { ["Path"] = _root, ["CacheName"] = "democache", ["CacheType"] = "local-cache" });

        /// <summary>
        /// The connection string is the root folder followed by ";;", unencrypted, unlike the form
        /// export and import take.
        /// </summary>
        private IDataPersistenceProvider Open(string store) => PersistenceProviderFactory.CreatePersistenceProvider(store, _root + ";;",
            PersistenceProviderType.LiteDB, 0, PersistenceProviderTestConnection.False, string.Empty, null, OpenDatabaseMode.OpenDatabase);

        /// <summary>
        /// Polls every 50 ms until progress reaches 100 and fails the test after 60 s.
        /// </summary>
        private static void WaitForJob(string jobKey)
        {
            var clock = Stopwatch.StartNew();
            while (PersistenceProviderFactory.GetMigrationJobPercentage(jobKey).Percentage < 100)
            {
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(60), jobKey + " did not finish");
                Thread.Sleep(50);
            }
        }

        [Fact]
        public void JsonExportThenImport_ReproducesTheStoreMetadata()
        {
            // The meta-info dataset of bucket 1, used both to write the source and to read the
            // target.
            DatasetIdentifier metaInfo = PersistenceUtil.CreateUniqueDatasetId(1, PersistedDataType.MetaInfo);
            CreateStore("source");
            using (var provider = Open("source"))
            {
                provider.StoreData(metaInfo, new Dictionary<string, StorageEntryInfo>
                {
                    ["Loader-Job-Completed"] = new StorageEntryInfo { Data = "true" },
                    ["Version-Info"] = new StorageEntryInfo { Data = "{\"Version\":3}" },
                });
                // Closes the dataset before the provider is disposed and the export reads the
                // store.
                provider.DisposeDataset(metaInfo);
            }

            // Both stores live under _root, so this one encrypted string serves export and import,
            // and the store name picks between them.
            string connectionString = Convert.ToBase64String(EncryptionUtil.Encrypt(_root + ";;"));
            string exportRoot = Directory.CreateDirectory(Path.Combine(_root, "export")).FullName;
            PersistenceProviderFactory.ExportPersistenceData(null, null, "democache", PersistenceProviderType.LiteDB, "source", connectionString, exportRoot, null, false, true);
            WaitForJob("democache-ExportPersistenceData");
            string exported = Directory.GetDirectories(exportRoot).Single();
            // Progress reaches 100 once the last dataset is read; the meta-info file is written just after.
            string metaFile = Path.Combine(exported, "MetaInfo.json");
            // A length check as well, because the file can exist before its content is written.
            SpinWait.SpinUntil(() => File.Exists(metaFile) && new FileInfo(metaFile).Length > 0, TimeSpan.FromSeconds(30));

            CreateStore("target");
            PersistenceProviderFactory.ImportPersistenceData(null, null, null, "democache", PersistenceProviderType.LiteDB, "target", connectionString, exported, EXIMFormat.JSON, null);
            WaitForJob("democache");

            using (var provider = Open("target"))
            {
                IDictionary<string, string> imported = provider.LoadDataset(metaInfo);
                Assert.Equal("true", imported["Loader-Job-Completed"]);
                Assert.Equal("{\"Version\":3}", imported["Version-Info"]);
                // The import adds an OwnerCacheName equal to "democache", the cache name given to
                // both CreateStore and the import.
                Assert.Equal("democache", imported["OwnerCacheName"]);
            }
        }

        [Fact]
        public void CsvWriteThenRead_ReproducesTheDocumentsGroupedByDataset()
        {
            // The data carries commas, brackets and quotes to test delimiter handling. Two
            // documents share dataset ce_1 and one is in ce_2.
            var documents = new List<JSONDocument>
            {
                new JSONDocument("a", "ce_1", "{\"v\":[1,2]}"),
                new JSONDocument("b", "ce_1", "{\"v\":\"x,y\"}"),
                new JSONDocument("c", "ce_2", "plain"),
            };
            string file = Path.Combine(_root, "data.csv");
            var config = new CSVConfig { ColumnDelimeter = Delimeter.Tab, RowDelimeter = Delimeter.CRLF };

            using (var csv = new CSVEXIMUtil())
                csv.Write(file, documents, config);

            List<List<string>> chunks;
            // ReadData yields the documents in chunks; each document is flattened to
            // key|dataset|data for comparison.
            using (var csv = new CSVEXIMUtil())
                chunks = csv.ReadData(file, null, "democache").Select(chunk => chunk.Select(d => d.Key + "|" + d.DatasetID + "|" + d.Data).ToList()).ToList();

            // Reading gives one chunk per dataset in file order: ce_1 with a and b, then ce_2 with
            // c, and the data is unchanged.
            Assert.Equal(new[] { new[] { "a|ce_1|{\"v\":[1,2]}", "b|ce_1|{\"v\":\"x,y\"}" }, new[] { "c|ce_2|plain" } }, chunks.Select(c => c.ToArray()).ToArray());

            // A column delimiter equal to the row delimiter is rejected when writing.
            var sameDelimiters = new CSVConfig { ColumnDelimeter = Delimeter.Tab, RowDelimeter = Delimeter.Tab };
            using (var csv = new CSVEXIMUtil())
                Assert.Throws<ArgumentException>(() => csv.Write(Path.Combine(_root, "bad.csv"), documents, sameDelimiters));
        }

        [Fact]
        public void CsvWrittenWithCommaColumns_ReadsBackTheDocuments()
        {
            var documents = new List<JSONDocument>
            {
                new JSONDocument("a", "ce_1", "{\"v\":[1,2]}"),
                new JSONDocument("b", "ce_2", "plain"),
            };
            string file = Path.Combine(_root, "comma.csv");
            // Comma columns while the data itself contains a comma in [1,2], which must still read
            // back intact.
            var config = new CSVConfig { ColumnDelimeter = Delimeter.Comma, RowDelimeter = Delimeter.LF };

            using (var csv = new CSVEXIMUtil())
                csv.Write(file, documents, config);

            List<List<string>> chunks;
            using (var csv = new CSVEXIMUtil())
                chunks = csv.ReadData(file, null, "democache").Select(chunk => chunk.Select(d => d.Key + "|" + d.DatasetID + "|" + d.Data).ToList()).ToList();

            // Each document is in its own dataset, so each comes back as its own chunk.
            Assert.Equal(new[] { new[] { "a|ce_1|{\"v\":[1,2]}" }, new[] { "b|ce_2|plain" } }, chunks.Select(c => c.ToArray()).ToArray());
        }

        [Fact]
        public void ValidateReadAccess_OfAnExportFolder_AnswersJson()
        {
            string folder = Directory.CreateDirectory(Path.Combine(_root, "validate")).FullName;
            // A folder holding only a MetaInfo.json with an empty JSON array.
            File.WriteAllText(Path.Combine(folder, "MetaInfo.json"), "[]");

            Assert.Equal(EXIMFormat.JSON, PersistenceProviderFactory.ValidateReadAccess(null, null, folder));
        }
    }
}

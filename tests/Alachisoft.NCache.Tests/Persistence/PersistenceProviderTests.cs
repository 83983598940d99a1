/*
 * Tests the persistence providers directly, each test under its own temp _root. LiteDB tests
 * write, remove and reopen a store, and have two providers write to one file. An LMDB test grows
 * its map past its starting size. Other tests check the errors a connection test gives for a
 * missing folder or store and for unreachable MongoDB and SQL Server hosts. The rest cover
 * cross-server validation by server count and store ownership between caches. StoreParameters,
 * OpenAsCache and ReadAll build the parameters a store is created with, open it as the cache
 * would, and read a whole dataset.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.DataPersistence;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.PersistenceProviders;
using Alachisoft.NCache.PersistenceProviders.LMDB;
using Alachisoft.NCache.Runtime.DataPersistence;
using Alachisoft.NCache.Runtime.Exceptions;
using Xunit;

namespace Alachisoft.NCache.Tests.Persistence
{
    public class PersistenceProviderTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "nc-persist-" + Guid.NewGuid().ToString("N"));

        public PersistenceProviderTests() => Directory.CreateDirectory(_root);

        public void Dispose() => Directory.Delete(_root, true);

        /// <summary>
        /// The cache name given here becomes the store's owner, which the ownership test depends
        /// on.
        /// </summary>
        private static Hashtable StoreParameters(string path, string cacheName) =>
            new Hashtable { ["Path"] = path, ["CacheName"] = cacheName, ["CacheType"] = "local-cache" };

        // The cache opens its store through the factory with these arguments.
        private static IDataPersistenceProvider OpenAsCache(string store, string connectionString) =>
            PersistenceProviderFactory.CreatePersistenceProvider(store, connectionString, PersistenceProviderType.LiteDB, 0,
                PersistenceProviderTestConnection.False, string.Empty, null, OpenDatabaseMode.OpenDatabase);

        /// <summary>
        /// Every entry is written as an Add operation.
        /// </summary>
        private static StorageEntryInfo Entry(string data) => new StorageEntryInfo { Data = data, StoreOperationType = StoreOperationType.Add };

        /// <summary>
        /// Enumerates the whole dataset through its reader, which the using block disposes.
        /// Dictionary.Add throws on a repeated key, so a reader yielding a key twice fails the
        /// test.
        /// </summary>
        private static Dictionary<string, string> ReadAll(IDataPersistenceProvider provider, DatasetIdentifier id)
        {
            var read = new Dictionary<string, string>();
            using (var reader = provider.GetDatasetReader(id))
                while (reader.MoveNext())
                    read.Add(reader.Current.Key, reader.Current.Value);
            return read;
        }

        [Fact]
        public void LiteDBStore_KeepsDataAcrossReopen()
        {
            // The handler's connection string goes to OpenAsCache unchanged, not encrypted.
            string connectionString = PersistenceProviderFactory.CreatePersistenceProviderHandler(true, "store1", PersistenceProviderType.LiteDB,
                StoreParameters(_root, "demo")).ConnectionString;
            // The map-items dataset of bucket 3.
            DatasetIdentifier bucket = PersistenceUtil.CreateUniqueDatasetId(3, PersistedDataType.MapItems);

            using (var provider = OpenAsCache("store1", connectionString))
            {
                provider.TestConnection();
                provider.VerifyStore();
                provider.StoreData(bucket, new Dictionary<string, StorageEntryInfo> { ["a"] = Entry("{\"v\":1}"), ["b"] = Entry("{\"v\":2}") });
                provider.StoreData(bucket, "c", Entry("{\"v\":3}"));
                // Of a, b and c only a and c remain, which the reopened provider must show.
                provider.RemoveData(bucket, "b");
                // Closes the dataset before the provider is disposed and the store reopened.
                provider.DisposeDataset(bucket);
            }

            using (var provider = OpenAsCache("store1", connectionString))
            {
                provider.VerifyStore();
                Assert.Equal(new Dictionary<string, string> { ["a"] = "{\"v\":1}", ["c"] = "{\"v\":3}" }, ReadAll(provider, bucket));
                Assert.Equal("{\"v\":3}", provider.LoadData(bucket, "c").Value);
                // A removed key loads as a result whose Value is null, not as an exception.
                Assert.Null(provider.LoadData(bucket, "b").Value);
                Assert.Equal(2, provider.GetDatasetItemsCount(bucket));
            }
        }

        [Fact]
        public void LiteDBStore_TwoMembersWritingOneFile_KeepEachOthersRecords()
        {
            string connectionString = PersistenceProviderFactory.CreatePersistenceProviderHandler(true, "store3", PersistenceProviderType.LiteDB,
                StoreParameters(_root, "demo")).ConnectionString;
            // The meta-info dataset of bucket 0, shared by both providers.
            DatasetIdentifier metaInfo = PersistenceUtil.CreateUniqueDatasetId(0, PersistedDataType.MetaInfo);

            // Each member of a cluster opens the store both name with its own provider and writes its record.
            var first = OpenAsCache("store3", connectionString);
            // A second provider on the same store and connection string while the first is still
            // open.
            var second = OpenAsCache("store3", connectionString);
            // Writes alternate between the providers (a, b, then c), and they are disposed in the
            // reverse order.
            first.StoreData(metaInfo, "a", Entry("{\"v\":1}"));
            second.StoreData(metaInfo, "b", Entry("{\"v\":2}"));
            first.StoreData(metaInfo, "c", Entry("{\"v\":3}"));
            second.Dispose();
            first.Dispose();

            // All three records survive, so neither provider overwrote the other's.
            using (var provider = OpenAsCache("store3", connectionString))
                Assert.Equal(new Dictionary<string, string> { ["a"] = "{\"v\":1}", ["b"] = "{\"v\":2}", ["c"] = "{\"v\":3}" }, ReadAll(provider, metaInfo));
        }

        [Fact]
        public void LmdbStore_KeepsDataAcrossReopen_AfterGrowingItsMap()
        {
            var parameters = new Hashtable { ["Path"] = _root, ["CacheSize"] = "64" };
            // A dataset id given directly rather than built by PersistenceUtil.
            var bucket = new DatasetIdentifier { DatasetId = "ce_7" };
            // 40 * 1024 = 40960 characters per value.
            string big = new string('x', 40 * 1024);
            var batch = new Dictionary<string, StorageEntryInfo>();
            // 300 values, each the large string plus its index, so "k5" holds big + "5" and the
            // total is about 12.3 million characters.
            for (int i = 0; i < 300; i++) batch["k" + i] = Entry(big + i);

            using (var provider = new LMDBPersistenceProvider())
            {
                provider.Initialize("store2", parameters);
                // A new store is created only in the first session; the second session checks it
                // with VerifyStore.
                provider.CreateStore();
                // About 12 MB: several times the 2 MB map a new dataset starts with, so the map grows.
                foreach (var chunk in new[] { 0, 100, 200 })
                {
                    var part = new Dictionary<string, StorageEntryInfo>();
                    // Three batches of 100 keys: k0-k99, k100-k199 and k200-k299.
                    for (int i = chunk; i < chunk + 100; i++) part["k" + i] = batch["k" + i];
                    provider.StoreData(bucket, part);
                }
                // Leaves 299 keys, the count read back after reopening.
                provider.RemoveData(bucket, "k0");
            }

            using (var provider = new LMDBPersistenceProvider())
            {
                provider.Initialize("store2", parameters);
                provider.VerifyStore();
                var read = ReadAll(provider, bucket);
                Assert.Equal(299, read.Count);
                Assert.Equal(big + 299, read["k299"]);
                Assert.Equal(big + 1, provider.LoadData(bucket, "k1").Value);
                // Writing to the dataset after reopening also works, and k0 can be added back.
                provider.StoreData(bucket, "k0", Entry("back"));
                Assert.Equal("back", provider.LoadDataset(bucket)["k0"]);
            }
        }

        [Fact]
        public void TestConnection_ToMissingStore_ReportsTheFailure()
        {
            // With the create flag false, a store that was never created fails with a
            // ConfigurationException.
            var verify = Assert.Throws<ConfigurationException>(() => PersistenceProviderFactory.TestPersisenceHandlerConnection(
                PersistenceProviderTestConnection.None, false, "absent", PersistenceProviderType.LiteDB, StoreParameters(_root, "demo")));
            Assert.StartsWith("Could not access persistence store", verify.Message);

            // The node check wraps the failure: Assert.Throws matches the exact type, so this must
            // be a plain Exception whose inner exception is the ConfigurationException.
            var node = Assert.Throws<Exception>(() => PersistenceProviderFactory.TestNodeConnectionWithPersisenceProvider(
                "absent", PersistenceProviderType.LiteDB, _root + ";;", "demo"));
            Assert.Equal("Connection with persistence store failed.", node.Message);
            Assert.IsType<ConfigurationException>(node.InnerException);

            string missingFolder = Path.Combine(_root, "no-such-folder");
            // Opening a provider on a folder that does not exist succeeds; the missing path is
            // reported only by TestConnection.
            using (var provider = OpenAsCache("absent", missingFolder))
            {
                var folder = Assert.Throws<ConfigurationException>(() => provider.TestConnection());
                Assert.Equal("The specified path '" + missingFolder + "' does not exist", folder.Message);
            }
        }

        [Fact]
        public void TestConnection_ToUnreachableServerStores_ReportsTheFailure()
        {
            var mongo = new Alachisoft.NCache.PersistenceProviders.Mongo.MongoPersistenceProvider();
            // Port 1 on the loopback address with 300 ms timeouts, so the connection fails
            // quickly.
            mongo.Initialize("store5", new Hashtable { ["ConnectionString"] = "mongodb://127.0.0.1:1/?serverSelectionTimeoutMS=300&connectTimeoutMS=300" });
            var mongoFailure = Assert.Throws<Exception>(() => mongo.TestConnection());
            Assert.Equal("Connection with database failed.", mongoFailure.Message);
            // The MongoDB provider reports a fixed message and keeps the driver's
            // AggregateException as the inner exception.
            Assert.IsType<AggregateException>(mongoFailure.InnerException);

            var sql = new Alachisoft.NCache.PersistenceProviders.MSSQL.MSSQLPersistenceProvider();
            sql.Initialize("store5", new Hashtable { ["ConnectionString"] = "Data Source=127.0.0.1,1;Connect Timeout=1;User ID=nc;Password=nc" });
            // The SQL Server provider lets the SqlException through unwrapped, after a one-second
            // connect timeout.
            Assert.Throws<System.Data.SqlClient.SqlException>(() => sql.TestConnection());
        }

        [Fact]
        public void TestConnectionAcrossServers_FailsWhenAServerSeesAnotherStore()
        {
            // Builds parameters for the same root with a given CacheServerCount value.
            Hashtable First(string count) => new Hashtable { ["Path"] = _root, ["CacheServerCount"] = count };

            // INIT and VALIDATE with the same count of 2 both pass.
            PersistenceProviderFactory.TestPersisenceHandlerConnection(PersistenceProviderTestConnection.INIT, true, "store3", PersistenceProviderType.LiteDB, First("2"));
            PersistenceProviderFactory.TestPersisenceHandlerConnection(PersistenceProviderTestConnection.VALIDATE, true, "store3", PersistenceProviderType.LiteDB, First("2"));

            // A VALIDATE whose server count differs from the one given at INIT fails. Another test
            // also uses store3, but each test has its own _root.
            var mismatch = Assert.Throws<ConfigurationException>(() => PersistenceProviderFactory.TestPersisenceHandlerConnection(
                PersistenceProviderTestConnection.VALIDATE, true, "store3", PersistenceProviderType.LiteDB, First("3")));
            Assert.Equal("Persistence store is not accessible from all server nodes.", mismatch.Message);
        }

        [Fact]
        public void StoreOwnership_BlocksOtherCachesUntilReleased()
        {
            // Creates store4 with "owner" as its owning cache.
            PersistenceProviderFactory.CreatePersistenceProviderHandler(true, "store4", PersistenceProviderType.LiteDB, StoreParameters(_root, "owner"));
            string connectionString = _root + ";;";

            // Another cache cannot connect to a store that an owner holds.
            var taken = Assert.Throws<ConfigurationException>(() => PersistenceProviderFactory.TestPersisenceHandlerConnection(
                PersistenceProviderTestConnection.None, false, "store4", PersistenceProviderType.LiteDB, StoreParameters(_root, "other")));
            Assert.Equal("Persistence store is already in use of another Cache \"owner\".", taken.Message);

            var topology = StoreParameters(_root, "owner");
            topology["CacheType"] = "clustered-cache";
            // With the create flag false, the owning cache under a clustered-cache type is also
            // refused.
            Assert.Throws<ConfigurationException>(() => PersistenceProviderFactory.CreatePersistenceProviderHandler(false, "store4", PersistenceProviderType.LiteDB, topology));

            // Releasing as a cache that does not own the store returns false and changes nothing;
            // the owner's release returns true.
            Assert.False(PersistenceProviderFactory.RemovePersistenceOwnershipInfo("store4", PersistenceProviderType.LiteDB, connectionString, "other"));
            Assert.True(PersistenceProviderFactory.RemovePersistenceOwnershipInfo("store4", PersistenceProviderType.LiteDB, connectionString, "owner"));

            // Once released, "other" can connect and receives the store's connection string,
            // encrypted and Base64-encoded.
            var claimed = PersistenceProviderFactory.TestPersisenceHandlerConnection(
                PersistenceProviderTestConnection.None, false, "store4", PersistenceProviderType.LiteDB, StoreParameters(_root, "other"));
            Assert.Equal(connectionString, EncryptionUtil.Decrypt(Convert.FromBase64String(claimed.ConnectionString)));
            // After "other" claims the store, destroying it as "owner" throws, while destroying it
            // as "other" removes the store4 folder.
            Assert.Throws<Exception>(() => PersistenceProviderFactory.DestroyPersisenceHandler("store4", connectionString, PersistenceProviderType.LiteDB, "owner"));
            PersistenceProviderFactory.DestroyPersisenceHandler("store4", connectionString, PersistenceProviderType.LiteDB, "other");
            Assert.False(Directory.Exists(Path.Combine(_root, "store4")));
        }
    }
}

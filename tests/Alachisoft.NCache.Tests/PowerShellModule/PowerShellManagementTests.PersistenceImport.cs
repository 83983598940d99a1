/*
 * Tests persistence import through the `Import-NCachePersistenceData` cmdlet. The first test
 * borrows the persistence settings of a cache called persistsource and then drops that cache's
 * configuration. It rewrites a second cache as partitioned, seeds a version record in the source's
 * LiteDB store and exports it to JSON. It imports the export into the second cache and reads the
 * record back from that cache's store. The theory checks that each of three data cmdlets uses the
 * given port, by pointing them at one where no service answers.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Alachisoft.NCache.Common.DataPersistence;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Config.NewDom;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.PersistenceProviders;
using Alachisoft.NCache.Runtime.DataPersistence;
using Alachisoft.NCache.Tests.Management;
using Xunit;

namespace Alachisoft.NCache.Tests.PowerShellModule
{
    public partial class PowerShellManagementTests
    {
        /// <summary>Data exported from one persistent cache's store is imported into the store of a stopped partitioned persistent cache.</summary>
        [Fact]
        public void PersistenceDataIsImportedIntoAStoppedCachesStore()
        {
            // The source cache is registered only to obtain its `DataPersistence` settings, which
            // the export call needs. Its configuration is removed right away.
            RegisterPersistedCache("persistsource");
            CacheDataPersistence source = CacheConfigManager.GetConfiguredCache("persistsource").CacheSettings.DataPersistence;
            CacheConfigManager.RemoveConfiguration("persistsource");
            RegisterPersistedCache("persistimport");
            // Switches the import cache from local to partitioned by editing the saved XML
            // directly. If the text does not match exactly, `Replace` changes nothing and the
            // topology stays local.
            File.WriteAllText(CacheConfigManager.ConfigFile, File.ReadAllText(CacheConfigManager.ConfigFile)
                .Replace("<cache-topology topology=\"local-cache\"/><data-persistence store-name=\"persistimportStore\"", "<cache-topology topology=\"partitioned\"/><data-persistence store-name=\"persistimportStore\""));
            // Id 1 with type `MetaInfo`: the same id is used to write the record here and to read
            // it from the import store below.
            DatasetIdentifier metaInfo = PersistenceUtil.CreateUniqueDatasetId(1, PersistedDataType.MetaInfo);
            string persistence = Path.Combine(_fixture.Dir, "persistence");
            // Opens the source's LiteDB store inside the persistence folder, with a connection
            // string made of that folder followed by ";;".
            using (var store = PersistenceProviderFactory.CreatePersistenceProvider("persistsourceStore", persistence + ";;", PersistenceProviderType.LiteDB,
                0, PersistenceProviderTestConnection.False, string.Empty, null, OpenDatabaseMode.OpenDatabase))
            {
                // A version record of 7 is the value that must reach the import store.
                store.StoreData(metaInfo, new Dictionary<string, StorageEntryInfo> { ["Version-Info"] = new StorageEntryInfo { Data = "{\"Version\":7}" } });
                store.DisposeDataset(metaInfo);
            }
            string exportRoot = Directory.CreateDirectory(Path.Combine(_fixture.Dir, "persistexport")).FullName;
            _fixture.Server.ExportPersistenceData(null, null, "persistsource", source, exportRoot, EXIMFormat.JSON, null);
            // Polls every 50 ms until the export reports 100 percent. There is no upper bound on
            // the wait.
            while (_fixture.Server.GetMigrationJobPercentage("persistsource").Percentage < 100)
                System.Threading.Thread.Sleep(50);
            try
            {
                // `Single` requires the export to have created exactly one folder under the export
                // root. That folder is passed as the import's UNC path.
                var (output, errors) = Run("Import-NCachePersistenceData", ("CacheName", "persistimport"), ("Servers", "127.0.0.1"), ("UNCPath", Directory.GetDirectories(exportRoot).Single()));

                Assert.Equal("", errors);
                Assert.Contains("Import operation of 'persistimport' on server '127.0.0.1' completed", output);
                // Reopens the import cache's own store in the same folder. The version record read
                // from it must contain the value 7 written to the source.
                using (var store = PersistenceProviderFactory.CreatePersistenceProvider("persistimportStore", persistence + ";;", PersistenceProviderType.LiteDB,
                    0, PersistenceProviderTestConnection.False, string.Empty, null, OpenDatabaseMode.OpenDatabase))
                    Assert.Contains("\"Version\":7", store.LoadDataset(metaInfo)["Version-Info"]);
            }
            finally
            {
                CacheConfigManager.RemoveConfiguration("persistimport");
            }
        }

        [Theory]
        [InlineData("Export-NCacheNoSQLData")]
        [InlineData("Import-NCacheNoSQLData")]
        [InlineData("Import-NCachePersistenceData")]
        public void PersistenceDataCmdletsCallTheNodeOnTheGivenPort(string command)
        {
            // The free port has no service behind it, so each cmdlet should fail with the contact
            // error rather than use the default port.
            var (_, errors) = Run(command, ("CacheName", ManagementServiceFixture.CacheName), ("Servers", "127.0.0.1"), ("Port", ManagementServiceFixture.FreePort()), ("UNCPath", _fixture.Dir));

            Assert.Contains("NCache service could not be contacted on specified servers.", errors);
        }
    }
}

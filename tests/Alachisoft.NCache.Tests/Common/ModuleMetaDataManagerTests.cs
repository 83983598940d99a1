/*
 * Registers two indexes in a ModuleMetaDataManager over a temporary folder and unregisters one. A
 * second manager then reads the folder to show that the removal reached the metadata file.
 */
using System.IO;
using Alachisoft.NCache.Common.Module.Dom;
using Xunit;

namespace Alachisoft.NCache.Tests.Common
{
    public class ModuleMetaDataManagerTests
    {
        [Fact]
        public void UnregisteredIndex_IsGoneFromTheMetadataFile()
        {
            string folder = Path.Combine(Path.GetTempPath(), "ncache-tests-module-metadata");
            // Removes leftovers from an earlier run so registration starts from an empty folder.
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            try
            {
                var manager = new ModuleMetaDataManager(folder);
                Assert.True(manager.RegisterIndexMetadata("products", Path.Combine(folder, "products"), "uid-1", false, false));
                Assert.True(manager.RegisterIndexMetadata("orders", Path.Combine(folder, "orders"), "uid-2", false, false));

                Assert.True(manager.UnRegisterIndexMetadata("products"));

                // A new manager has only the file to go on, so this checks what was saved rather
                // than in-memory state.
                var reread = new ModuleMetaDataManager(folder);
                Assert.Null(reread.GetExistingModuleIndex("products", false));
                Assert.NotNull(reread.GetExistingModuleIndex("orders", false));
            }
            finally
            {
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
            }
        }
    }
}

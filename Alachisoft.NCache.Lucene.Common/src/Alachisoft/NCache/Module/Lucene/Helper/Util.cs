/*
 * Shared static settings for the Lucene module: a document key name, the on-disk index directory,
 * and the module's name and version strings.
 */
using Alachisoft.NCache.Common;
using System.IO;
using Alachisoft.NCache.Serialization.Formatters;

namespace Alachisoft.NCache.Module.Lucene.Helper
{
    public class Util
    {
        public static string DocumentKey = "DocKey";
        /// <summary>
        /// Joins the deployed module assembly directory with data and lucene, using the platform's
        /// directory separator.
        /// </summary>
        public static string LUCENE_DIR_PATH = AppUtil.DeployedCachingModuleAssemblyDir + System.IO.Path.DirectorySeparatorChar + "data"
                                                + System.IO.Path.DirectorySeparatorChar +"lucene";
        public static string MODULE_NAME = "lucene-net-4.8";
        public static string MODULE_VERSION = "5.0";
    }
}

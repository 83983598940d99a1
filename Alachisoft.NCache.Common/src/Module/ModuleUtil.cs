/*
 * Static settings for the Lucene module: the document key name, the index root folder, and the
 * module name and version.
 */
using System.IO;

namespace Alachisoft.NCache.Common.Module
{
    public static class ModuleUtil
    {
        public static string DocumentKey = "DocKey";
        /// <summary>
        /// Computed once when the class is first used. The trailing separator lets callers append a
        /// folder name directly.
        /// </summary>
        public static string LUCENE_DIR_PATH = AppUtil.MapDistributionDir + Path.DirectorySeparatorChar;
        public static string LUCENE_MODULE_NAME = "lucene-net-4.8";
        public static string LUCENE_MODULE_VERSION = "5.0";

    }
}

using System;

namespace Alachisoft.NCache.JNIBridge.Util
{
    /// <summary>
    /// Enum used to select which job you want java to do for us
    /// </summary>
    enum JDependencyType
    {
        /// <summary>
        /// Values start at 1, so zero is not a valid dependency type.
        /// </summary>
        KEY_DEPENEDENCY = 1,

        File_DEPENEDENCY = 2,

        AGGREGATE_CACHE_DEPENEDENCY = 3,

        DB_CACHE_DEPENEDENCY = 4,

        /// <summary>
        /// SQL and Oracle use separate codes even though both are database dependencies.
        /// </summary>
        SQL_CACHE_DEPENEDENCY = 5,

        ORACLE_CACHE_DEPENEDENCY = 6
    }
}

/*
 * Internal enums for utility code: DomainControllerType starts at None as zero, while ItemInfo and
 * Operations are numbered from one, so zero names no member in either of them.
 */
namespace Alachisoft.NCache.Automation.Util
{
    enum DomainControllerType
    {
        None,
        Primary,
        Secondary,
        UnsupportedGmsaOnLinux,
        UserNotFound
    }
    enum ItemInfo
    {
        CacheItems = 1,
        DataStructures = 2,
        CACHEITEM_METADATA = 3,
        DATASTRUCTURE_METADATA = 4,
        Topics = 5,
        Messages = 6,
        CacheItemDependencies = 7,
        DataStructureDependencies = 8
    }
    enum Operations
    {
        CreateFolder = 1,
        CreateFileIfNotExist = 2,
        SwitchToNewFile = 3,
        WriteIntoTheFile = 4
    }
}

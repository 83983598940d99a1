/*
 * Collection-wide operation codes; Clear is another name for ClearCollection.
 */
namespace Alachisoft.NCache.Caching.DataTypes.Enums
{
    public enum CollectionOpCodes : byte
    {
        ClearCollection = 1,
        GetCount,
        GetChunk,
        Clear = ClearCollection
    }
}

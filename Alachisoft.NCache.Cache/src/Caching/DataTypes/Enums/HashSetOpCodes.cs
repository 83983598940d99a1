/*
 * One-byte hash set operation codes, numbered upward from 1.
 */
namespace Alachisoft.NCache.Caching.DataTypes.Enums
{
    public enum HashSetOpCodes : byte
    {
        Add = 1,
        Remove,
        RemoveRandom,
        Get,
        Contains
    }
}

/*
 * One-byte dictionary operation codes; AddEntry shares Add's value 1.
 */
namespace Alachisoft.NCache.Caching.DataTypes.Enums
{
    public enum DictionaryOpCodes : byte
    {
        Add = 1,
        Remove,
        Get,
        Contains,
        AddEntry = Add
    }
}

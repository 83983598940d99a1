namespace Alachisoft.NCache.Common.JSON
{
    /// <summary>
    /// Form a data structure value is held in: plain bytes, or JSON text of a serialized object.
    /// </summary>
    public enum JsonValueType : byte
    {
        Binary,
        String
    }
}

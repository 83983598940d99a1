namespace Alachisoft.NCache.Util
{
    public static partial class MiscUtil
    {
        /// <summary>Cache key of the dictionary in which the bridge keeps its queued keys.</summary>
        public const string SpecialBridgeDictionary = "__bridge_queue_keys__";
    }
}

namespace Alachisoft.NCache.Caching.Topologies.Clustered
{
    /// <summary>View ids a client sends that name no view of the members.</summary>
    internal static class ViewId
    {
        /// <summary>A client that has seen no view yet, as it is while it joins: the id its operations carry is missing.</summary>
        public const long JoiningView = -1;
    }
}

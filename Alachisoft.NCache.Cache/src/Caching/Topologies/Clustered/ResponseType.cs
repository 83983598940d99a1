namespace Alachisoft.NCache.Caching.Topologies.Clustered
{
    /// <summary>
    /// How a call to one member is answered: <see cref="Get"/> waits in the member's order of
    /// calls, <see cref="NonBlocking"/> is answered as soon as it arrives. The group layer answers
    /// every call as it arrives, so both wait for the one reply.
    /// </summary>
    public enum ResponseType : byte
    {
        Get = 1,
        NonBlocking
    }
}

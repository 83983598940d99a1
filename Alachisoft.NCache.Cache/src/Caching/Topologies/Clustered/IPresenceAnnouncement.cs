namespace Alachisoft.NCache.Caching.Topologies.Clustered
{
    /// <summary>A member that tells the others about itself (its statistics) now and then.</summary>
    internal interface IPresenceAnnouncement
    {
        void AnnouncePresence(bool urgent);
    }
}

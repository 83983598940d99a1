namespace Alachisoft.NCache.Caching
{
    public partial class CacheRuntimeContext
    {
        /// <summary>Sends the cache's e-mail alerts; null (alerts are not sent) while no e-mail notification is set up, as in this version.</summary>
        public IEmailAlertNotifier EmailAlertNotifier { get; set; }
    }

    /// <summary>Sends an alert of the given event id by e-mail.</summary>
    public interface IEmailAlertNotifier
    {
        void RaiseAlert(int eventId, string source, string message);
    }
}

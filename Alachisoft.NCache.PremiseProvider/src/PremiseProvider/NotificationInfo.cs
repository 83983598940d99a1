

/*
 * Carries a single notification message string.
 */
namespace Alachisoft.NCache.PremiseProvider
{
    public class NotificationInfo
    {
        public string Message { get; set; }
    }
}

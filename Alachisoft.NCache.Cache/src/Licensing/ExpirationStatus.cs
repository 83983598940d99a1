/*
 * Licence states; ExpirationInfo's property never yields UnRegistered.
 */
namespace Alachisoft.NCache.Licensing
{
    public enum ExpirationStatus
    {
        Licensed = 0,
        InGracePeriod,
        Expired,
        InEvaluation,
        UnRegistered
    }
}

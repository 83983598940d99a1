/*
 * Provider-specific sign-in settings; the redirect URI is the only member they share.
 */
namespace Alachisoft.NCache.WebManager.Cloud.Identity
{
    public interface ICloudAuthSettings
    {
        string RedirectUri { get; }
    }
}

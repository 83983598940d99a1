namespace Alachisoft.NCache.StubDll.Util
{
    /// <summary>
    /// The Azure instance metadata service. Requests keep this path but go to the host that
    /// NCACHE_CLOUD_METADATA_HOST names (see RemoteCloudWebService).
    /// </summary>
    internal static class Azure
    {
        internal const string AZURE_METADATA_SERVICE_URI_INSTANCE = "http://169.254.169.254/metadata/instance";
    }
}

namespace Alachisoft.NCache.StubDll.Util
{
    /// <summary>
    /// The AWS instance identity document. Requests keep this path but go to the host that
    /// NCACHE_CLOUD_METADATA_HOST names (see RemoteCloudWebService).
    /// </summary>
    internal static class Amazon
    {
        internal const string AMAZON_INSTANCE_IDENTITY_DOCUMENT_URI = "http://169.254.169.254/latest/dynamic/instance-identity/document";
    }
}

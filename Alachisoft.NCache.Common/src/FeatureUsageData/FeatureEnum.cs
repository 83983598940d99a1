namespace Alachisoft.NCache.Common.FeatureUsageData
{
    /// <summary>
    /// Product features whose use is recorded; a feature may sit under a parent feature. The later
    /// names are the same entries under the spellings other parts use.
    /// </summary>
    public enum FeatureEnum
    {
        None,
        NCacheSecurity,
        Security,
        WinAuth,
        NodeToNodeAuthorization,
        AES,
        AESFIPS,
        IntelAES,
        TDES,
        RESP_API_Server,
        CacheLoader,
        ClusterSplitMerge,
        SplitBrainRecovery,
        NCACHELUCENEMODULE,

        none = None,
        NA = None,
        CACHE_LOADER = CacheLoader,
    }
}

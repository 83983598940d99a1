namespace Alachisoft.NCache.Runtime.DatasourceProviders
{
    /// <summary>
    /// The key a write-through operation concerns and how many times it has been retried.
    /// </summary>
    public abstract class WriteOperationBase
    {
        protected WriteOperationBase(string key, int retryCount)
        {
            Key = key;
            RetryCount = retryCount;
        }

        public string Key { get; }

        public int RetryCount { get; set; }
    }
}

namespace Alachisoft.NCache.Common.Resources
{
    /// <summary>The texts of the exceptions the cache raises.</summary>
    public static class ExceptionsResource
    {
        public const string OperationFailed = "Operation failed.";
    }
}

namespace Alachisoft.NCache.DataPersistence.StorageUnit.Common
{
    /// <summary>
    /// The load state of data and the keys users changed while it was loading.
    /// </summary>
    internal interface IOpsDuringLoadHandler
    {
        DataLoadState DataLoadState { get; set; }
        void AddKeyToOpsWhileLoading(string key);
        void RemoveKeyFromOpsWhileLoading(string key);
        bool IsOpReceivedWhileLoading(string key);
        void ClearOpsWhileLoading();
    }
}

namespace Alachisoft.NCache.Runtime.Events
{
    /// <summary>How a client registered for an item's notifications hears of them.</summary>
    public enum CallbackType
    {
        PushBasedNotification,
        PullBasedCallback,
        /// <summary>The registration of a client cache, which drops its copy when the item behind it changes.</summary>
        DatasourceItemsUpdateCallback
    }
}

using System;
using Alachisoft.NCache.Runtime.Events;

namespace Alachisoft.NCache.Caching
{
    /// <summary>
    /// The callbacks a client asked for on an item as a whole: who asked (client and request), the
    /// update and remove callbacks, the data-source callbacks (write done, items added) and how much
    /// of the item the update and remove events carry. -1 marks a callback not asked for.
    /// </summary>
    [Serializable]
    public class Notifications
    {
        public Notifications(string clientId, int requestId, int updateCallbackId, int removeCallbackId, short dataSourceWriteCallbackId,
            short dataSourceItemsAddedCallbackId, EventDataFilter updateDataFilter, EventDataFilter removeDataFilter, int clientVersion)
        {
            ClientId = clientId;
            RequestId = requestId;
            UpdateCallbackId = updateCallbackId;
            RemoveCallbackId = removeCallbackId;
            DataSourceWriteCallbackId = dataSourceWriteCallbackId;
            DataSourceItemsAddedCallbackId = dataSourceItemsAddedCallbackId;
            UpdateDataFilter = updateDataFilter;
            RemoveDataFilter = removeDataFilter;
            ClientVersion = clientVersion;
        }

        public string ClientId { get; }

        public int RequestId { get; }

        public int UpdateCallbackId { get; }

        public int RemoveCallbackId { get; }

        public short DataSourceWriteCallbackId { get; private set; }

        /// <summary>The callback told when the item's write behind is done: <see cref="DataSourceWriteCallbackId"/>.</summary>
        public short WriteBehindOperationCompletedCallback
        {
            get { return DataSourceWriteCallbackId; }
            set { DataSourceWriteCallbackId = value; }
        }

        public short DataSourceItemsAddedCallbackId { get; }

        public EventDataFilter UpdateDataFilter { get; }

        public EventDataFilter RemoveDataFilter { get; }

        public int ClientVersion { get; }
    }
}

/*
 * Bundles per-bucket queue sync tokens into one compact-serializable message that also has a
 * settable Address. Only the token list goes through Serialize and Deserialize, so Address is not
 * carried across.
 */
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;
using System.Collections.Generic;

namespace Alachisoft.NCache.DataPersistence.StorageLogicUnit.PersistenceQueueSync
{
    public class AggregateSyncToken : ICompactSerializable
    {
        private IList<IPQueueSyncToken> _synchronizationTokens;

        public string Address { get; set; }

        public IList<IPQueueSyncToken> CommitTokens
        {
            get
            {
                return _synchronizationTokens;
            }
        }

        /// <summary>
        /// Starts with an empty list, so callers can add tokens through CommitTokens right away.
        /// </summary>
        public AggregateSyncToken()
        {
            _synchronizationTokens = new List<IPQueueSyncToken>();
        }

        #region ICompactSerializable implementation

        public void Deserialize(CompactReader reader)
        {
            // Replaces the list built by the constructor with the one read from the stream.
            _synchronizationTokens = SerializationUtility.DeserializeList<IPQueueSyncToken>(reader);
        }

        public void Serialize(CompactWriter writer)
        {
            SerializationUtility.SerializeList<IPQueueSyncToken>(_synchronizationTokens, writer);
        }

        #endregion

    }
}

/*
 * Extends StateTxfrInfo with one flag telling the receiving node whether the sender had the bucket
 * loaded in memory. Serialize writes the flag after the base fields and Deserialize reads it from
 * the same place, so both sides must use this type. Create wraps an existing StateTxfrInfo,
 * reusing its fields and adding the flag.
 */
using Alachisoft.NCache.Common.DataStructures.Clustered;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Runtime.Serialization.IO;
using System;
using System.IO;
using Alachisoft.NCache.Common;

namespace Alachisoft.NCache.Caching.Topologies.Clustered
{
    internal class StateTxfrInfoForPersistence : StateTxfrInfo
    {
        #region Datamembers

        /// <summary>
        /// False means the receiver must load the rest of the bucket's data from its persistence
        /// store.
        /// </summary>
        private bool _isBucketLoaded = false;
        #endregion

        #region Properties
        public bool IsBucketLoaded
        {
            get
            {
                return _isBucketLoaded;
            }
        }
  
        #endregion

        #region Constructor
        public StateTxfrInfoForPersistence(HashVector data, bool transferCompleted, long dataSize, Stream st, DataType dataType, bool isBucketLoaded) : base(data, transferCompleted, dataSize, st, dataType)
        {
            _isBucketLoaded = isBucketLoaded;
        }


        #endregion

        #region Serialization

        public override void Deserialize(CompactReader reader)
        {
            base.Deserialize(reader);
            // Read after the base fields, matching the write order in Serialize.
            _isBucketLoaded = reader.ReadBoolean();
        }

        public override void Serialize(CompactWriter writer)
        {
            base.Serialize(writer);
            writer.Write(_isBucketLoaded);
        }
        #endregion

        #region Utility Methods

        /// <summary>
        /// Throws ArgumentNullException for a null source. Otherwise it passes the source's data,
        /// completion flag, size, stream and data type into a new instance.
        /// </summary>
        internal static StateTxfrInfoForPersistence Create(StateTxfrInfo stateTxfrInfo, bool isCurrentBucketLoaded)
        {
            if (stateTxfrInfo == null)
            {
                throw new ArgumentNullException("stateTxfrInfo");
            }
            return new StateTxfrInfoForPersistence(stateTxfrInfo.data, stateTxfrInfo.transferCompleted, stateTxfrInfo.DataSize, stateTxfrInfo.SerlizationStream, stateTxfrInfo.DataType, isCurrentBucketLoaded);
        }
        #endregion
    }
}

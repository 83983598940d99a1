/*
 * Builds dataset identifiers from a persisted data type and a bucket id, using a short prefix per
 * type.
 */
using Alachisoft.NCache.Runtime.DataPersistence;
using System;
namespace Alachisoft.NCache.Common.DataPersistence
{
    public static class PersistenceUtil
    {
        /// <summary>
        /// CacheEntry with bucket 7 gives "ce_7", and both meta-information types are flagged as
        /// metadata datasets. An unmapped type has a null prefix, which concatenates as empty and
        /// gives "_7".
        /// </summary>
        public static DatasetIdentifier CreateUniqueDatasetId(Int32 bucketId, PersistedDataType dataType)
        {
            return new DatasetIdentifier()
            {
                DatasetId = dataType.ToCustomString() + "_" + bucketId,
                IsMetaDataDataset = dataType == PersistedDataType.MetaInformation || dataType == PersistedDataType.MetaInfo,
            };
        }

        /// <summary>
        /// Each pair of cases shares a prefix, so both types in a pair map to the same dataset id
        /// for a given bucket.
        /// </summary>
        public static string ToCustomString(this PersistedDataType value)
        {
            switch (value)
            {
                case PersistedDataType.MapItems:
                case PersistedDataType.CacheEntry:
                    return "ce";
                case PersistedDataType.DataStructureItem:
                case PersistedDataType.ExtractedDSItem:
                    return "dse";
                case PersistedDataType.MetaInformation:
                case PersistedDataType.MetaInfo:
                    return "metainfo";
                default:
                    return null;
            }
        }
    }
}

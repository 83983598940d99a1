/*
 * Holds the bucket distribution map for one index, together with the map's id, version, index name
 * and the time it was generated. Each entry in the list is a HashMapBucket at the position of its
 * bucket id. UpdateMap changes one bucket's status under the list's lock, and when the status
 * becomes 4 it copies the bucket's temporary address into its permanent address.
 */
using System;
using System.Collections;

using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Common.DataStructures.Clustered;


namespace LuceneCachingModule
{
    public class IndexMap
    {
        /// <summary>
        /// Wrapped as synchronized, and UpdateMap locks its SyncRoot. The setter can swap in any
        /// list.
        /// </summary>
        ArrayList _installedHashMap = ArrayList.Synchronized(new ArrayList());
        DateTime _lastGeneratedTime = DateTime.Now;

        private long _mapIdUniqueNumber;

        private string _indexName = string.Empty;
        private string _mapId = string.Empty;
        private int _mapVersion;
        internal IndexMap(string indexName, int mapversion)
        {
            _indexName = indexName;
            _mapVersion = mapversion;
        }

        internal IndexMap()
        {

        }

        public ArrayList InstalledHashMap
        {
            get
            {
                return _installedHashMap;
            }
            set
            {
                _installedHashMap = value;
            }
        }

        internal int MapVersion
        {
            get { return _mapVersion; }
            set { _mapVersion = value; }
        }

        internal string MapId
        {
            get
            {
                return _mapId;
            }
            set
            {
                _mapId = value;
            }
        }


        internal string IndexName
        {
            get
            {
                return _indexName;
            }
            set
            {
                _indexName = value;
            }
        }
        public DateTime LastGeneratedTime
        {
            get
            {
                return _lastGeneratedTime;
            }
            set
            {
                _lastGeneratedTime = value;
            }
        }

        internal void UpdateMap(int bucketId, byte bucketStatus)
        {
            lock (_installedHashMap.SyncRoot)
            {

                // bucketId is used as a list position. A value outside the list throws
                // ArgumentOutOfRangeException, and an entry that is not a HashMapBucket becomes
                // null and fails on the next line.
                HashMapBucket bucket = _installedHashMap[bucketId] as HashMapBucket;
                bucket.Status = bucketStatus;
                // Only status 4 promotes TempAddress to PermanentAddress. Other statuses leave the
                // permanent address alone.
                if (bucket.Status == 4)
                {
                    bucket.PermanentAddress = bucket.TempAddress;
                }
            }
        }
    }
}

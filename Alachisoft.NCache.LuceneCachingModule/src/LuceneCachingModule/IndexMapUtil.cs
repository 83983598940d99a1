/*
 * Carries an IndexMap's contents in a form with a typed List of HashMapBucket, which
 * IndexMapPersister stores and loads. GetIndexMap turns it back into an IndexMap by copying the
 * bucket list into a new ArrayList and setting the name, version and map id.
 */
using System;
using System.Collections.Generic;
using System.Collections;

using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Common.DataStructures.Clustered;


namespace LuceneCachingModule
{
    class IndexMapUtil
    {
        private List<HashMapBucket> installedHashMap;
        DateTime _lastGeneratedTime = DateTime.Now;

        private long _mapIdUniqueNumber;

        private string _indexName = string.Empty;
        private string _mapId = string.Empty;
        private int _mapVersion;

        public List<HashMapBucket> BucketsMap
        {
            get { return installedHashMap; }
            set { installedHashMap = value; }
        }

        public string IndexName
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
        public int MapVersion
        {
            get { return _mapVersion; }
            set { _mapVersion = value; }
        }
        public string MapId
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


        public IndexMap GetIndexMap()
        {
            // LastGeneratedTime is not copied across, so the returned map keeps the time its own
            // field initializer gave it. A null BucketsMap makes the ArrayList constructor throw
            // ArgumentNullException.
            return new IndexMap()
            {
                IndexName = IndexName,
                MapVersion = MapVersion,
                InstalledHashMap = new ArrayList(BucketsMap),
                MapId = MapId
            };
        }
    }
}

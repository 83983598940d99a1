using System.Collections.Generic;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Common.Module;
using Alachisoft.NCache.Common.Monitoring;

namespace Alachisoft.NCache.Management
{
    /// <summary>The management calls of the Lucene index import: a split index sent bucket by bucket into a stopped cache's index folder.</summary>
    public partial interface ICacheServer
    {
        /// <summary>The cache's buckets and their owners as its Lucene module last saved them (<c>&lt;indexPath&gt;/&lt;cache&gt;.modulemap</c>); throws when there is no such file.</summary>
        DistributionInfo GetDistributionInfo(string cacheId, string indexPath);

        /// <summary>The nodes of the cache's deployment in <c>config.ncconf</c>; none for a cache without one.</summary>
        Node[] GetCacheServers(string cacheId);

        /// <summary>The free bytes of the drive holding the path.</summary>
        long GetDrivesAvailableSpace(string path);

        /// <summary>Lists the index, with its folder, in the Lucene index metadata (<c>modules-metadata.ncconf</c>) of the folder, as main or replica.</summary>
        void WriteIndexMetaInfo(string metaInfoPath, string indexPath, string indexName, bool isMirror);

        /// <summary>Writes the chunk into its bucket's file (<c>indexPath/indexName/fileName</c>) at its position; the file's length after it.</summary>
        long SendLuceneIndexByBucket(DataChunk chunk);

        /// <summary>Deletes a bucket's folder that was not received whole.</summary>
        void DeleteBucket(string path);

        /// <summary>Closes the files the node still holds open for the index's buckets.</summary>
        void DisposeIndexClients(string indexName);

        /// <summary>The bytes of the main (not replica) index buckets the node holds in the index folder (<c>&lt;IndexPath&gt;/data</c>) its metadata lists.</summary>
        long GetDirectorySize(string indexPath, string topology);

        /// <summary>How many main index buckets the node holds in the index folder.</summary>
        int GetbucketCount(string indexPath, string topology);

        /// <summary>
        /// Sends each main index bucket the node holds in the index folder to the target cache's
        /// node that owns that bucket (the ownership map: node address, its bucket ids), into the
        /// target cache's index folder, and lists the index there; in the background when
        /// <paramref name="runInBackground"/> is set.
        /// </summary>
        void DataPusher(string indexPath, string topology, IDictionary<string, List<int>> ownershipMap, string targetCache, string targetServer, bool runInBackground);

        /// <summary>
        /// This node's part of the push from the index folder, in percent of the whole import: its
        /// own progress divided among the source cache's nodes, so that the nodes' answers add up
        /// to 100 when all are done. With <paramref name="deleteClient"/> the push is forgotten.
        /// Throws the push's error when it failed.
        /// </summary>
        float GetIndexTransferredPercentageOrDeleteClient(string indexPath, bool deleteClient);
    }
}

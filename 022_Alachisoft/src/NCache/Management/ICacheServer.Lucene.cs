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
    }
}

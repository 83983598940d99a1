/*
 * Declares what a state-transfer manager provides: sending a bucket's data resumed after the last
 * received chunk, removing a bucket's data of a given type, and transferring instances through a
 * stream.
 */
using System.Collections;
using System.IO;
using Alachisoft.NCache.Caching.Topologies.Clustered;
using Alachisoft.NCache.Extensibility.Module;

namespace LuceneCachingModule
{
    interface IStateTransferManager
    {
        StateTxfrInfo TransferData(int currentBucketId, Chunck lastReceivedchunck, ArrayList hashmap, Stream stream);
        void RemoveBucketData(int bucketId, string type);
        StateTxfrInfo TransferInstanes(Stream stream);
    }
}

/*
 * Declares the clustered members of a partial interface: properties for the member lists, map
 * version, bucket count, installed hash map, ownership map and bucket statistics, plus calls that
 * install a map, list buckets by node, lock, verify, mark and release buckets, and update
 * statistics.
 */
using System.Collections;
using System.Collections.Generic;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Common.Net;

namespace Alachisoft.NCache.Caching.Topologies.Clustered
{
    /// <summary>What a caching module asks of its own bucket map on a clustered cache: the map, its owners and its transfer.</summary>
    public partial interface IDistributionManager
    {
        ArrayList Members { get; set; }

        ArrayList PermanentMembers { get; }

        int MapVersion { get; set; }

        int TotalBuckets { get; }

        ArrayList InstalledHashMap { get; set; }

        Hashtable BucketsOwnershipMap { get; set; }

        Hashtable BucketStats { get; }

        List<int> PermanentLocalBucketIds { get; }

        /// <summary>
        /// Receives the new distribution maps and the list of members that left in a single call.
        /// </summary>
        void InstallHashMap(DistributionMaps distributionMaps, ArrayList leftMbrs);

        ArrayList GetPermanentAddress();

        ArrayList GetBucketsList(Address ofNode);

        List<int> GetBucketIdOwnedbyMe();

        Hashtable LockBuckets(ArrayList buckets, Address requestingNode);

        bool VerifyTemporaryOwnership(int bucketId, Address temOwner);

        void ChangeBucketStatusToStateTransfer(ArrayList buckets, Address owner);

        void ReleaseBuckets(ArrayList buckets, Address owner);

        /// <summary>
        /// Two overloads take a node's bucket statistics, either as a Hashtable or as a
        /// BucketStatistics array, each with that node's address.
        /// </summary>
        void UpdateBucketStats(Hashtable localBuckets, Address owner);

        void UpdateBucketStats(Statistics.BucketStatistics[] localBuckets, Address owner);

        DistributionInfo GetDistributionInfo();
    }
}

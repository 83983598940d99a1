/*
 * Keeps this module's bucket distribution map consistent across cluster nodes from a background
 * thread. StartSyncMap starts one thread named MapSynchronizer and signals a ManualResetEvent.
 * Each loop pass skips while the cluster is under state transfer, resets the event, announces the
 * local map and collects other servers' maps. If any bucket in those maps, or in the local one,
 * has a status other than 4, the pass merges the remote maps into the local map and sends the
 * result to the cluster. The pass then blocks on the event until StartSyncMap or a cancelled
 * SynchronizeMap sets it; Dispose interrupts the thread to end the loop.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Alachisoft.NCache.Common.DataStructures;
using System.Collections.Generic;
using Alachisoft.NCache.Caching.Statistics;
using Alachisoft.NCache.Common.Net;
using System.Collections;

namespace Alachisoft.NCache.Extensibility.Module
{
    public class SyncDistibutionMapTask : IDisposable
    {
        private CacheContext _cacheContext;

        /// <summary>
        /// Created signalled. Run resets it at the start of each working pass and waits on it at
        /// the end, so every later pass needs a Set first.
        /// </summary>
        private ManualResetEvent _synchronize;

        private Task _task = null;


        private Thread _syncThread = null;

        /// <summary>
        /// Leaves _cacheContext null; SynchronizeMap then skips cancellation checks and the send
        /// and only merges the maps.
        /// </summary>
        public SyncDistibutionMapTask()
        {
            _synchronize = new ManualResetEvent(true);
        }

        public SyncDistibutionMapTask(CacheContext cacheContext)
        {
            _synchronize = new ManualResetEvent(true);
            _cacheContext = cacheContext;
        }

        public void StartSyncMap()
        {
            try
            {
                // The thread is created only once; later calls only set the event to release a
                // pass waiting in Run.
                if (_syncThread == null)
                {
                    _syncThread = new Thread(new ThreadStart(Run));
                    _syncThread.IsBackground = true;
                    _syncThread.Name = "MapSynchronizer";
                    _syncThread.Start();
                }

                _synchronize.Set();
            }
            catch (OperationCanceledException)
            {
                // StartSyncMap does not itself observe the cancellation token; this handler
                // mirrors the one in SynchronizeMap.
                _cacheContext.CachingModule.DisposeCancellationToken();
            }
            catch (Exception ex)
            {
                _cacheContext.NCacheLog.Error("SyncDistributionMapTask.StartSyncMap", ex.ToString());
            }
        }

        private void Run()
        {
            bool firstRun = true;

            _cacheContext.NCacheLog?.CriticalInfo("MapSyncTask.Run", "Map sync job started");

            while (true)
            {
                try
                {
                    if (firstRun)
                    {
                        // One-time 60-second delay before the first pass.
                        Thread.Sleep(TimeSpan.FromSeconds(60));
                        firstRun = false;
                    }

                    // Polls every 10 seconds without touching the event, so no map is exchanged
                    // during state transfer.
                    if (_cacheContext.CachingModule.IsClusterUnderStateTransfer())
                    {
                        Thread.Sleep(TimeSpan.FromSeconds(10));
                        continue;
                    }

                    // Reset before the exchange so the WaitOne below blocks until a fresh signal
                    // arrives after this pass started.
                    _synchronize.Reset();
                    IList<ServerDistributionInfo> distributionInfo = null;

                    distributionInfo =
                        _cacheContext.CacheImpl.AnnounceAndGetDistributionInfos(_cacheContext.CachingModule.Name,
                            _cacheContext.CachingModule.GetDistributionInfo());

                    if (distributionInfo != null)
                    {
                        // The local entry is appended so IsMapSynchronized also checks the local
                        // buckets. It is removed again before merging so the local map is never
                        // merged into itself.
                        var serverInfo = new ServerDistributionInfo();
                        serverInfo.Address = _cacheContext.CachingModule.CacheContext.LocalAddress;
                        serverInfo.IsMirror = false;
                        serverInfo.DistributionInfo = _cacheContext.CachingModule.GetDistributionInfo();

                        distributionInfo.Add(serverInfo);

                        if (!IsMapSynchronized(distributionInfo))
                        {
                            distributionInfo.Remove(serverInfo);
                            _cacheContext.NCacheLog.CriticalInfo("SyncDistibutionMapTask.Run",
                                "Map synchronization started.");
                            SynchronizeMap(_cacheContext.CachingModule.GetDistributionInfo(), distributionInfo);
                        }
                    }

                    // Blocks until StartSyncMap or the cancel path in SynchronizeMap sets the
                    // event, then waits 5 more seconds before the next pass.
                    _synchronize.WaitOne();
                    Thread.Sleep(TimeSpan.FromSeconds(5));
                }
                catch (ThreadInterruptedException)
                {
                    _cacheContext.NCacheLog?.CriticalInfo("ModuleMapSync.Run", "job terminated");
                    break;
                }
                catch (ThreadAbortException)
                {
                    _cacheContext.NCacheLog?.CriticalInfo("ModuleMapSync.Run", "job terminated");
                    break;
                }
                catch (Exception ex)
                {
                    _cacheContext.NCacheLog?.Error("MapSyncTask.Run", ex.ToString());
                    try
                    {
                        Thread.Sleep(TimeSpan.FromSeconds(1));
                    }
                    catch (ThreadInterruptedException)
                    {
                        _cacheContext.NCacheLog?.CriticalInfo("ModuleMapSync.Run", "job terminated");
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Merges the remote maps into localDisInfo in place and returns the same object. Entries
        /// flagged IsMirror are skipped. For every other entry, the remote's ownership list for its
        /// own address replaces the local list's bucket fields. The list for the same IP at port +
        /// 1 is merged the same way if the remote map has one. Then status, addresses, count and
        /// data size are copied for each bucket the remote owns. Cancellation is checked before
        /// each entry and before sending the result to the other nodes.
        /// </summary>
        public DistributionInfo SynchronizeMap(DistributionInfo localDisInfo,
            IList<ServerDistributionInfo> serverDistributionInfo)
        {
            try
            {
                if (serverDistributionInfo != null)
                    foreach (ServerDistributionInfo serverInfo in serverDistributionInfo)
                    {
                        if (_cacheContext != null)
                        {
                            if (_cacheContext?.CachingModule != null)
                            {
                                if (_cacheContext.CachingModule.CancellationToken.IsCancellationRequested)
                                {
                                    _cacheContext.CachingModule.CancellationToken.ThrowIfCancellationRequested();
                                }
                            }
                        }
                        var address = serverInfo.Address;
                        if (!serverInfo.IsMirror)
                        {
                            var remoteDisInfo = serverInfo.DistributionInfo;


                            // Only the remote's own entry for its own address is read here;
                            // buckets it lists for other owners are not copied from it.
                            var remoteTargetInfo =
                                remoteDisInfo.DistributionMaps.BucketsOwnershipMap[address] as ArrayList;

                            localDisInfo.DistributionMaps.BucketsOwnershipMap[address] =
                                UpdateBucketOwnershipMap(remoteTargetInfo,
                                    localDisInfo.DistributionMaps.BucketsOwnershipMap[address] as ArrayList);

                            // Example: a remote at port P also has its list at port P + 1 merged
                            // when its map holds that key.
                            var mirrorAddress = new Address(address.IpAddress, address.Port + 1);
                            if (remoteDisInfo.DistributionMaps.BucketsOwnershipMap.Contains(mirrorAddress))
                            {
                                localDisInfo.DistributionMaps.BucketsOwnershipMap[mirrorAddress] =
                                    UpdateBucketOwnershipMap(
                                        remoteDisInfo.DistributionMaps.BucketsOwnershipMap[mirrorAddress] as ArrayList,
                                        localDisInfo.DistributionMaps.BucketsOwnershipMap[mirrorAddress] as ArrayList);

                                _cacheContext?.NCacheLog?.CriticalInfo("SyncDistributionMapTask.SynchronizeMap",
                                    $"Distribution map of {mirrorAddress.IpAddress.ToString()}:{mirrorAddress.Port} is synchronized");
                            }


                            // For each bucket the remote owns, copies the Hashmap fields from the
                            // remote map's entry and the count and size statistics from its
                            // BucketsStats into the local objects with the same bucket id.
                            foreach (HashMapBucket hashBucket in remoteTargetInfo)
                            {
                                HashMapBucket bucket =
                                    serverInfo.DistributionInfo.DistributionMaps.Hashmap[hashBucket.BucketId] as
                                        HashMapBucket;
                                (localDisInfo.DistributionMaps.Hashmap[hashBucket.BucketId] as HashMapBucket).Status =
                                    bucket.Status;
                                (localDisInfo.DistributionMaps.Hashmap[hashBucket.BucketId] as HashMapBucket)
                                    .TempAddress = bucket.TempAddress;
                                (localDisInfo.DistributionMaps.Hashmap[hashBucket.BucketId] as HashMapBucket)
                                    .PermanentAddress = bucket.PermanentAddress;

                                (localDisInfo.BucketsStats[hashBucket.BucketId] as BucketStatistics).Count =
                                    (remoteDisInfo.BucketsStats[hashBucket.BucketId] as BucketStatistics).Count;
                                (localDisInfo.BucketsStats[hashBucket.BucketId] as BucketStatistics).DataSize =
                                    (remoteDisInfo.BucketsStats[hashBucket.BucketId] as BucketStatistics).DataSize;
                            }

                            _cacheContext?.NCacheLog?.CriticalInfo("SyncDistributionMapTask.SynchronizeMap",
                                $"Distribution map of {address.IpAddress.ToString()}:{address.Port} is synchronized");
                        }
                    }

                // Last cancellation check before the merged map is sent; with no context, nothing
                // is sent.
                if (_cacheContext != null)
                {
                    if (_cacheContext?.CachingModule != null)
                    {
                        if (_cacheContext.CachingModule.CancellationToken.IsCancellationRequested)
                        {
                            _cacheContext.CachingModule.CancellationToken.ThrowIfCancellationRequested();
                        }

                        _cacheContext?.NCacheLog?.CriticalInfo("SyncDistributionMapTask.SendDistributionMap",
                            " Send distribution map to cluster");
                        _cacheContext?.CacheImpl.SendDistributionMap(localDisInfo,
                            _cacheContext.CachingModule.Name); //send the request to all the other nodes except myself
                    }
                }
            }
            catch (OperationCanceledException)
            {
                _cacheContext.CachingModule.DisposeCancellationToken();
                _synchronize.Set();
            }
            catch (Exception ex)
            {
                _cacheContext?.NCacheLog?.Error("SyncDistributionMapTask.SynchronizeMap", "Exception : " + ex + ".");
            }

            return localDisInfo;
        }

        /// <summary>
        /// Matches remote buckets to local ones with IndexOf, which relies on HashMapBucket
        /// equality. It copies the permanent address, temp address and status onto the local
        /// objects. Remote buckets with no local match are ignored, and local-only buckets are
        /// kept. If either list is null, myBuckets is returned untouched, possibly null.
        /// </summary>
        private ArrayList UpdateBucketOwnershipMap(ArrayList otherBuckets, ArrayList myBuckets)
        {
            if (myBuckets != null && otherBuckets != null)
            {
                for (int i = 0; i < otherBuckets.Count; ++i)
                {
                    var remoteBucket = (HashMapBucket)otherBuckets[i];

                    var index = myBuckets.IndexOf(remoteBucket);
                    if (index != -1)
                    {
                        var localBucket = (HashMapBucket)myBuckets[index];

                        localBucket.PermanentAddress = remoteBucket.PermanentAddress;
                        localBucket.TempAddress = remoteBucket.TempAddress;
                        localBucket.Status = remoteBucket.Status;
                    }
                }
            }

            return myBuckets;
        }

        /// <summary>
        /// Returns false as soon as any bucket in any entry's Hashmap or ownership lists has a
        /// status other than 4. Entries with null distribution info are skipped, and a null list
        /// counts as synchronized.
        /// </summary>
        private bool IsMapSynchronized(IList<ServerDistributionInfo> serverDistributionInfo)
        {
            if (serverDistributionInfo != null)
            {
                foreach (ServerDistributionInfo remoteServerInfo in serverDistributionInfo)
                {
                    DistributionInfo remoteDistributionInfo = remoteServerInfo.DistributionInfo;

                    if (remoteDistributionInfo != null)
                    {
                        if (remoteDistributionInfo.DistributionMaps.Hashmap != null)
                        {
                            if (HasAnyBucketNonFunctional(remoteDistributionInfo.DistributionMaps.Hashmap))
                                return false;
                        }

                        if (remoteDistributionInfo.DistributionMaps.BucketsOwnershipMap != null)
                        {
                            foreach (ArrayList buckets in remoteDistributionInfo.DistributionMaps.BucketsOwnershipMap
                                         .Values)
                            {
                                if (HasAnyBucketNonFunctional(buckets))
                                    return false;
                            }
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Null yields false. Every element is cast to HashMapBucket and compared against status 4.
        /// </summary>
        private bool HasAnyBucketNonFunctional(ArrayList hashmap)
        {
            if (hashmap != null)
            {
                foreach (var bucket in hashmap)
                {
                    if (((HashMapBucket)bucket).Status != 4)
                        return true;
                }
            }

            return false;
        }


        /// <summary>
        /// Interrupt raises ThreadInterruptedException when the thread is in, or next enters, Sleep
        /// or WaitOne, which ends Run. Clearing the field lets a later StartSyncMap start a new
        /// thread.
        /// </summary>
        public void Dispose()
        {
            if (_syncThread != null)
            {
                _syncThread.Interrupt();
                _syncThread = null;
            }
        }
    }
}

using System;
using Alachisoft.NCache.Caching.Statistics;
using Alachisoft.NGroups.Util;
using Alachisoft.NCache.Runtime.Exceptions;

namespace Alachisoft.NCache.Caching.Topologies.Clustered
{
    /// <summary>Checks of the replies a call to several members got.</summary>
    internal static class ClusterHelper
    {
        /// <summary>The statistics of a partition-of-replicas cluster: the sums over the members that hold data, not over their replicas.</summary>
        public static CacheStatistics CombinePartitionReplicasStatistics(ClusterCacheStatistics s)
        {
            CacheStatistics combined = new CacheStatistics();
            foreach (NodeInfo node in s.Nodes)
            {
                if (node.IsStartedAsMirror || node.Statistics == null) continue;
                combined.Count += node.Statistics.Count;
                combined.MaxSize += node.Statistics.MaxSize;
                combined.HitCount += node.Statistics.HitCount;
                combined.MissCount += node.Statistics.MissCount;
            }
            combined.UpTime = s.UpTime;
            return combined;
        }

        /// <summary>The replies that came with a value, of <paramref name="type"/> when one is given.</summary>
        public static System.Collections.IList GetAllNonNullRsp(RspList results, Type type)
        {
            System.Collections.ArrayList replies = new System.Collections.ArrayList();
            for (int i = 0; i < results.size(); i++)
            {
                Rsp reply = (Rsp)results.elementAt(i);
                if (reply.Received && reply.Value != null && (type == null || type.IsInstanceOfType(reply.Value))) replies.Add(reply);
            }
            return replies;
        }

        /// <summary>
        /// Throws the failure a member answered with, or, when <paramref name="type"/> is given, a
        /// reply of another type; members that left, or did not answer, are passed over unless
        /// <paramref name="throwSuspected"/> asks to fail on them.
        /// </summary>
        public static void ValidateResponses(RspList results, Type type, string serializationContext, bool throwSuspected)
        {
            if (results == null) return;
            for (int i = 0; i < results.size(); i++)
            {
                Rsp reply = (Rsp)results.elementAt(i);
                if (reply.Suspected)
                {
                    if (throwSuspected) throw new Alachisoft.NGroups.SuspectedException("Member " + reply.Sender + " left.");
                    continue;
                }
                if (!reply.Received) continue;
                if (reply.Value is Exception failure)
                    throw failure is CacheException ? failure : new GeneralFailureException(failure.Message, failure);
                if (type != null && reply.Value != null && !type.IsInstanceOfType(reply.Value))
                    throw new GeneralFailureException("Member " + reply.Sender + " of cache '" + serializationContext + "' answered with " + reply.Value.GetType().Name + " instead of " + type.Name + ".");
            }
        }
    }
}

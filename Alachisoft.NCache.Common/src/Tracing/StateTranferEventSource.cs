/*
 * Traces cluster state transfer. It covers whole and per-bucket transfer start and stop,
 * transferable and unhealthy buckets, data-transfer requests and responses, the corresponder
 * lifecycle, and pub-sub topic, subscription and message transfer. It also covers continuous-query
 * transfer logs and operations logged during transfer. Most methods take an explicit cacheId and
 * write it as given. Those whose cacheId defaults to empty substitute the CacheId property, which
 * reads ClusterTracer.CacheId when called. Arguments go out in parameter order under the id in
 * each Event attribute, and ids 1 to 38 are each used once.
 */
using System.Diagnostics.Tracing;
using Alachisoft.NCache.Common.Monitoring;


namespace Alachisoft.NCache.Common.Tracing
{
    [EventSource(Name = "Alachisoft.NCache.Cache/StateTransfer")]
    public class StateTranferEventSource : EventSourceBase
    {
        public StateTranferEventSource() : base()
        {
        }

        /// <summary>
        /// Read on every fallback rather than stored, so a ClusterTracer.CacheId set after
        /// construction is still used.
        /// </summary>
        public string CacheId { get { return ClusterTracer.CacheId; } }
        #region State-Transfer Related
        /// <summary>
        /// Critical, so it reaches a listener at any level. The time argument is a string and is
        /// written unchanged, not parsed.
        /// </summary>
        [Event(1, Level = EventLevel.Critical, Message = "Start-state-transfer")]
        public void StateTansferStart(string type, string time, string cacheId)
        {
            WriteEvent(1, type, time, cacheId);
        }

        /// <summary>
        /// Nothing here links this event to event 1 or checks that a start came first. Matching
        /// starts to stops is left to whoever reads the trace.
        /// </summary>
        [Event(2, Level = EventLevel.Critical, Message = "Stop-state-transfer")]
        public void StateTansferStop(string type, string summary, string cacheId)
        {
            WriteEvent(2, type, summary,cacheId);
        }

        /// <summary>
        /// Per-bucket start and stop are Informational, so a listener enabled only at Error or
        /// Critical drops them. That listener still receives the whole-transfer start and stop
        /// events.
        /// </summary>
        [Event(3, Level = EventLevel.Informational, Message = "Start-BucketState-transfer")]
        public void BucketStateTansferStart(string bucket, string owner, string cacheId)
        {
            WriteEvent(3, bucket, owner,cacheId);
        }

        [Event(4, Level = EventLevel.Informational, Message = "Stop-BucketState-transfer")]
        public void BucketStateTansferStop(string bucket, string summary, string cacheId)
        {
            WriteEvent(4, bucket, summary,cacheId);     
        }

        /// <summary>
        /// Same bucket, owner and cache id payload as events 10 and 11, but at Informational rather
        /// than Critical.
        /// </summary>
        [Event(5, Level = EventLevel.Informational, Message = "Transferable-buckets")]
        public void TransferableBuckets (string bucket,string owner, string cacheId)
        {
            WriteEvent(5, bucket, owner, cacheId);
        }


        /// <summary>
        /// The data-transfer events 6 to 9 are Verbose, so they appear only when Verbose is
        /// enabled. Each writes the bucket, then the request or response text, then the cache id.
        /// </summary>
        [Event(6, Level = EventLevel.Verbose, Message = "DataTransfer-request-sent")]
        public void DataTransferRequestSent(string bucket, string request, string cacheId)
        {
            WriteEvent(6, bucket,request,cacheId);
        }
        [Event(7, Level = EventLevel.Verbose, Message = "DataTransfer-request-received")]
        public void DataTransferRequestReceived(string bucket, string request, string cacheId)
        {
            WriteEvent(7, bucket, request, cacheId);
        }


        [Event(8, Level = EventLevel.Verbose, Message = "DataTransfer-response-sent")]
        public void DataTransferResponsetSent(string bucket, string response, string cacheId)
        {
            WriteEvent(8, bucket, response, cacheId);
        }
        [Event(9, Level = EventLevel.Verbose, Message = "DataTransfer-response-received")]
        public void DataTransferResponseReceived(string bucket, string response, string cacheId)
        {
            WriteEvent(9, bucket, response, cacheId);
        }

        /// <summary>
        /// Adding and removing transferable buckets are Critical, so these reach every enabled
        /// listener.
        /// </summary>
        [Event(10, Level = EventLevel.Critical, Message = "AddTransferable-bucket")]
        public void AddTransferableBucket(string bucket, string owner, string cacheId)
        {
            WriteEvent(10, bucket, owner,cacheId);
        }
        [Event(11, Level = EventLevel.Critical, Message = "RemoveTransferable-bucket")]
        public void RemoveTransferableBucket(string bucket , string owner, string cacheId)
        {
            WriteEvent(11, bucket, owner,cacheId);
        }

        /// <summary>
        /// The buckets argument is a single string, so a set of buckets has to be formatted by the
        /// caller before the call.
        /// </summary>
        [Event(12, Level = EventLevel.Critical, Message = "Update-task")]
        public void UpdateTask(string buckets, string updateId, string cacheId)
        {
            WriteEvent(12, buckets, updateId, cacheId);
        }

        /// <summary>
        /// Error-level; msg and error are written unchanged, in that order.
        /// </summary>
        [Event(13, Level = EventLevel.Error, Message = "Error")]
        public void Error(string msg, string error, string cacheId)
        {
                WriteEvent(13, msg, error, cacheId);
        }
        #endregion


        [Event(14, Level = EventLevel.Verbose, Message = "Transfer-log")]
        public void TransferLog(string modulle, string message, string cacheId)
        {
                WriteEvent(14, modulle, message,cacheId);
        }

        /// <summary>
        /// Takes only the bucket and the cache id, so WriteEvent uses its two-string overload.
        /// </summary>
        [Event(15, Level = EventLevel.Critical, Message = "Unhealthy-buckets")]
        public void UnhealthyBuckets(string bucket, string cacheId)
        {
            WriteEvent(15, bucket, cacheId);
        }

        [Event(16, Level = EventLevel.Verbose, Message = "Bucketdata-statistics")]
        public void BucketDataStatistics(string bucket, string stats, string cacheId)
        {
            WriteEvent(16, bucket, stats, cacheId);
        }

        /// <summary>
        /// A default-empty cacheId triggers the fallback. LoggedOperations("m", "d") writes
        /// ClusterTracer.CacheId as the third payload, while passing "c1" writes c1; null behaves
        /// like empty.
        /// </summary>
        [Event(17, Level = EventLevel.Verbose, Message = "Logged-operations")]
        public void LoggedOperations(string modulle, string data, string cacheId = "")
        {
            cacheId = string.IsNullOrEmpty(cacheId) ? CacheId : cacheId;
            WriteEvent(17, modulle, data, cacheId);
        }

        #region Corresponder
        /// <summary>
        /// The corresponder lifecycle events 18 and 19 are Critical. Its bucket start and stop (20,
        /// 21) are Informational, and its transfer log (22) is Verbose.
        /// </summary>
        [Event(18, Level = EventLevel.Critical, Message = "Corresponder-created")]
        public void CorresponderCreated(string requestingNode, string configuration, string cacheId)
        {
                WriteEvent(18, requestingNode, configuration, cacheId);
        }

        [Event(19, Level = EventLevel.Critical, Message = "Corresponder-disposed")]
        public void CorresponderDisposed(string requestingNode, string cacheId)
        {
            WriteEvent(19, requestingNode, cacheId);
        }

        /// <summary>
        /// Takes the bucket and cache id only; unlike its stop event, it writes no detail.
        /// </summary>
        [Event(20, Level = EventLevel.Informational, Message = "Corresponder-bucketStart")]
        public void CorresponderBucketStart(string bucket, string cacheId)
        {
            WriteEvent(20, bucket, cacheId);
        }

        [Event(21, Level = EventLevel.Informational, Message = "Corresponder-bucketStop")]
        public void CorresponderBucketStop(string bucket, string detail, string cacheId)
        {
            WriteEvent(21, bucket, detail, cacheId);
        }

        [Event(22, Level = EventLevel.Verbose, Message = "CorresponderTransfer-log")]
        public void CorresponderTransferLog(string modulle, string message, string cacheId)
        {
            WriteEvent(22, modulle, message, cacheId);
        }
        #endregion
        #region Pub-sub
        /// <summary>
        /// Each pub-sub event from 23 to 30 takes one details string and applies the same fallback,
        /// so callers may leave out the cache id.
        /// </summary>
        [Event(23, Level = EventLevel.Informational, Message = "Transfer-Topic")]
        public void TopicTransferred(string details, string cacheId = "")
        {
            cacheId = string.IsNullOrEmpty(cacheId) ? CacheId : cacheId;
            WriteEvent(23, details, cacheId);
        }
        [Event(24, Level = EventLevel.Informational, Message = "Received-Topic")]
        public void TopicReceived(string details, string cacheId = "")
        {
            cacheId = string.IsNullOrEmpty(cacheId) ? CacheId : cacheId;
            WriteEvent(24, details, cacheId);
        }
        [Event(25, Level = EventLevel.Informational, Message = "Transfer-subscriptions")]
        public void SubscriptionTransferred(string details, string cacheId = "")
        {
            cacheId = string.IsNullOrEmpty(cacheId) ? CacheId : cacheId;
            WriteEvent(25, details, cacheId);
        }
        [Event(26, Level = EventLevel.Informational, Message = "Recevied-Subcription")]
        public void SubscriptionReceived(string details, string cacheId = "")
        {
            cacheId = string.IsNullOrEmpty(cacheId) ? CacheId : cacheId;
            WriteEvent(26, details, cacheId);
        }
        [Event(27, Level = EventLevel.Informational, Message = "Transferred-Message")]
        public void MessageTransferred(string details, string cacheId = "")
        {
            cacheId = string.IsNullOrEmpty(cacheId) ? CacheId : cacheId;
            WriteEvent(27, details, cacheId);
        }
        [Event(28, Level = EventLevel.Informational, Message = "Recevied-Message")]
        public void MessageReceived(string details, string cacheId = "")
        {
            cacheId = string.IsNullOrEmpty(cacheId) ? CacheId : cacheId;
            WriteEvent(28, details, cacheId);
        }
        [Event(29, Level = EventLevel.Informational, Message = "Transferred-Assigned-Message")]
        public void AssignedMessageTransferred(string details, string cacheId = "")
        {
            cacheId = string.IsNullOrEmpty(cacheId) ? CacheId : cacheId;
            WriteEvent(29, details, cacheId);
        }

        [Event(30, Level = EventLevel.Informational, Message = "Received-Assigned-Message")]
        public void AssignedMessageReceived(string details, string cacheId = "")
        {
            cacheId = string.IsNullOrEmpty(cacheId) ? CacheId : cacheId;
            WriteEvent(30, details, cacheId);
        }
        #endregion

        #region ContinuousQuery Transfer Logs
        /// <summary>
        /// The continuous-query logs 31 to 36 are Verbose and take an explicit cacheId with no
        /// fallback, so the argument is written unchanged.
        /// </summary>
        [Event(31, Level = EventLevel.Verbose, Message = "CQ-Corresponder-Transfer-log")]
        public void CQ_Corresponder_TransferLog(string type, string predicate, string cacheId)
        {
            WriteEvent(31, type, predicate, cacheId);
        }

        [Event(32, Level = EventLevel.Verbose, Message = "CQ-Receiver-Transfer-log")]
        public void CQ_Receiver_TransferLog(string type, string predicate, string cacheId)
        {
            WriteEvent(32, type, predicate, cacheId);
        }

        [Event(33, Level = EventLevel.Verbose, Message = "CQ-Registered-Queries-Receiver-log")]
        public void CQ_Registered_Queries_Receiver_TransferLog(string type, string predicate, string cacheId)
        {
            WriteEvent(33, type, predicate, cacheId);
        }
        [Event(34, Level = EventLevel.Verbose, Message = "CQ-Client-References-Receiver-log")]
        public void CQ_Client_Reference_Receiver_TransferLog(string type, string predicate, string cacheId)
        {
            WriteEvent(34, type, predicate, cacheId);
        }
        [Event(35, Level = EventLevel.Verbose, Message = "CQ-Registered-Queries-Corresponder-log")]
        public void CQ_Registered_Queries_Corresponder_TransferLog(string type, string predicate, string cacheId)
        {
            WriteEvent(35, type, predicate, cacheId);
        }
        [Event(36, Level = EventLevel.Verbose, Message = "CQ-Client-References-Corresponder-log")]
        public void CQ_Client_Reference_Corresponder_TransferLog(string type, string predicate, string cacheId)
        {
            WriteEvent(36, type, predicate, cacheId);
        }
        #endregion
        #region Delta
        /// <summary>
        /// Verbose; falls back to ClusterTracer.CacheId when cacheId is null or empty.
        /// </summary>
        [Event(37, Level = EventLevel.Verbose, Message = "Operation-logged-for-StateTransfer")]
        public void OperationLoggedForStateTransfer(string details, string cacheId = "")
        {
            cacheId = string.IsNullOrEmpty(cacheId) ? CacheId : cacheId;
            WriteEvent(37, details, cacheId);
        }
        #endregion
        /// <summary>
        /// Same pattern as event 37: Verbose, with the fallback. Ids 1 to 38 are all taken, so a
        /// new event in this class needs another id.
        /// </summary>
        [Event(38, Level = EventLevel.Verbose, Message = "Remove-Transferred-Message")]
        public void RemoveTransferredMessage(string details, string cacheId = "")
        {
            cacheId = string.IsNullOrEmpty(cacheId) ? CacheId : cacheId;
            WriteEvent(38, details, cacheId);
        }
    }
}

using System.Collections.Generic;

namespace Alachisoft.NCache.Common.Module
{
    /// <summary>
    /// Area where states of each bucket of Lucene Index is sored during the moment of moving 
    /// </summary>
    public class Bucket
    {
        #region ModuleProperties
        /// <summary>
        /// Id of Index Bucket which will use for name of Index Bucket Folder
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Name of Index Bucket (Lucene-Index-Bucket_&lt;index of bucket&gt;)
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Path of Destination Node which will receive Lucene Index files 
        /// </summary>
        public string DestinationIndexPath { get; set; }

        /// <summary>
        /// Name of Actual Lucene Index on Cache
        /// </summary>
        public string IndexName { get; set; }

        /// <summary>
        /// List of Files (as string) in Lucene Index Bucket (Folder on OS)
        /// </summary>
        public IList<string> BucketItems;

        /// <summary>
        /// Permannent Address (IP:Port) of Destination Node which will receive Lucene Index files
        /// </summary>
        public string PermanentAddress { get; set; }

        /// <summary>
        /// Status of Index Bucket (Idle,InProcess,Acknowledge,Completed)
        /// </summary>
        public Status Status { get; set; }

        /// <summary>
        /// Id, Name and Status are plain setters; BucketItems is a public field left null until a
        /// caller assigns it.
        /// </summary>
        public Bucket(){}

        #endregion
    }

    /// <summary>
    /// Custom enum for each Index Bucket.
    /// When we will send each Index Bucket from source node to destination node,
    /// we will check the status of each Index Bucket before transferring and if it is idle,
    /// then we will make it InProcess and send the Index Bucket with InProcess status
    /// </summary>
    public enum Status
    {
        /// <summary>
        /// At the start, all Index Bucket status will be idle 
        /// </summary>
        Idle,

        /// <summary>
        /// There were error on destination while receiving the buckets and status again set to Idle
        /// to send this Index Bucket again 
        /// </summary>
        Error,

        /// <summary>
        /// When Source Node transferring the Index to destination node, the Status will change from Idle to InProcess 
        /// </summary>
        InProcess,

        /// <summary>
        /// When all data are transferred from source node and Index bucket
        /// status is changed to Completed, then Index Bucket status will change to Acknowledge
        /// </summary>
        Completed,

        /// <summary>
        /// When Index Bucket status is Acknowledged, first Index Bucket file will read and make
        /// Document, then delete the Index Bucket folder
        /// </summary>
        Acknowledged,

        /// <summary>
        /// The import tool's states of a bucket it sends: not sent yet, being sent, sent whole
        /// </summary>
        NotStarted,
        InProgress,
        COMPLETED
    }
}

/*
 * Implements a minimal caching module that reports zero size, lists the cache topologies it can
 * run in, and answers client commands with a fixed message. A command arrives as byte buffers.
 * ProcessCommand deserializes the first buffer into an RPCCallInfo, logs its target, object id,
 * overload and first argument as critical info, and returns one serialized string. Internal
 * commands, bucket statistics and disposal do nothing.
 */
using Alachisoft.NCache.Common;
using System.Collections;
using Alachisoft.NCache.Serialization;
using System.IO;
using System;
using Alachisoft.NCache.Common.Extensibility.Client.RPC;
using Alachisoft.NCache.Serialization.Formatters;
using System.Text;
using System.Collections.Generic;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Common.Net;

namespace Alachisoft.NCache.Extensibility.Module
{
    /// <summary>
    /// Pure sample module.
    /// </summary>
    internal class SimpleModule : CachingModule
    {
        private IList<CacheTopology> topologies = null;
        public SimpleModule(CacheContext context): base(context)
        {
            Name = "SimpleModule";
            Version = "1.0";
        }
        public override long ModuleSize
        {
            get
            { 
                return 0;
            }
        }

        /// <summary>
        /// The list is filled here on first read, or when the setter has assigned null, since the
        /// field starts as null.
        /// </summary>
        public override IList<CacheTopology> SupportedTopologies
        {
            get
            {
                if (topologies == null)
                {
                    topologies = new List<CacheTopology>();
                    topologies.Add(CacheTopology.Clustered);
                    topologies.Add(CacheTopology.InProc);
                    topologies.Add(CacheTopology.Local);
                    topologies.Add(CacheTopology.Replicated);
                    topologies.Add(CacheTopology.Local);
                    topologies.Add(CacheTopology.Partitioned);
                }
                return topologies;
            }
            set
            {
                topologies = value;
            }
        }

        public override void Dispose()
        { }

        
        #region	/                 --- CachingModule ---           /

        #region	/                 --- CachingModule.ProcessCommand ---           /

        public override List<byte[]> ProcessCommand(string clientID, List<byte[]> commandBuffer, Address address)
        {
            var request = DeserializeCommand(commandBuffer);
            var objs = request.Arguments as object[];
            StringBuilder commandInfo = new StringBuilder();
            commandInfo.Append(request.Target).Append(",");
            commandInfo.Append(request.ObjectUID).Append(",");
            commandInfo.Append(request.Overload).Append(",");
            // Only the first argument is logged, and each part is followed by a comma. For
            // example, target "Counter", uid 7, overload 0 and first argument 3 give
            // "Counter,7,0,3,".
            commandInfo.Append(objs[0]).Append(",");
            _cacheContext.CacheRuntimeContext.NCacheLog.CriticalInfo("SimpleModule.ProcessCommand", commandInfo.ToString());
            return GetResponse("You have made it :-)");
        }

        /// <summary>
        /// Only the first buffer is read and any others are ignored. A null or empty list gives
        /// null rather than an exception.
        /// </summary>
        private RPCCallInfo DeserializeCommand(List<byte[]> commandBuffer)
        {
            RPCCallInfo command = null;
            if (commandBuffer != null && commandBuffer.Count > 0)
            {
                // The stream is disposed right after the single Deserialize call. The as cast
                // gives null if the payload is not an RPCCallInfo.
                using (Stream outputStream = new MemoryStream(commandBuffer[0]))
                {
                    command = (CompactBinaryFormatter.Deserialize(outputStream) as RPCCallInfo);
                }
            }
            return command;
        }

        /// <summary>
        /// Returns the message in a one-element list, the same shape ProcessCommand receives,
        /// serialized by CompactBinaryFormatter with null as its second argument.
        /// </summary>
        private List<byte[]> GetResponse(String message)
        {
            List<byte[]> responseObj = new List<byte[]>();
            responseObj.Add(CompactBinaryFormatter.ToByteBuffer(message, null));
            return responseObj;
        }

        #endregion


        public override void ProcessInternalCommand(string clientID, object[] args)
        {
        }
        
        #endregion

        protected override void GetBucketStats(ref NCache.Caching.Statistics.BucketStatistics bucketStatistics, int buckeId)
        {
        }
    }
}

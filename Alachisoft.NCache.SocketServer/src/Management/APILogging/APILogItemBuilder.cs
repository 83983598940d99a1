/*
 * Turns one handled command into an APILogItem for the service's API log. Each Generate method
 * starts from NewItem, which stamps the builder's method name, local time, duration, client id,
 * client IP and any exception message. It then sets its own arguments by name and passes the item
 * to Log. Log drops the item whenever APILogManager.APILogManger is null.
 * GetDependencyExpirationAndQueryInfo builds no item: it returns a table whose entries
 * GenerateCreateCollectionManagementAPILogItem copies in as strings when that table is passed as
 * its info.
 */
using System;
using System.Collections;
using Alachisoft.NCache.Caching.AutoExpiration;
using System.Collections.Generic;
using Alachisoft.NCache.Common.Protobuf;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.SocketServer.RuntimeLogging;

namespace Alachisoft.NCache.Management.APILogging
{
    /// <summary>Builds the log item of one handled command and hands it to the API log.</summary>
    public class APILogItemBuilder
    {
        /// <summary>
        /// Stamped on every item this builder makes, so one builder stands for one method name.
        /// </summary>
        private readonly string _methodName;

        public APILogItemBuilder(string methodName)
        {
            _methodName = methodName;
        }

        public void GenerateLogDictListAPILogItem(TimeSpan executionTime, string clientId, string clientIp, string exceptionMessage,
            WriteThruOptions writeThruOptions, Dictionary<string, string> arguments)
        {
            APILogItem item = NewItem(executionTime, clientId, clientIp, exceptionMessage);
            // Only the write-through mode is logged, and nothing is logged when no options were
            // given.
            if (writeThruOptions != null)
                item.Arguments["writethruoptions"] = writeThruOptions.Mode.ToString();
            // Caller arguments are copied after writethruoptions, so a caller key of that same
            // name overwrites the mode.
            if (arguments != null)
                foreach (KeyValuePair<string, string> argument in arguments)
                    item.Arguments[argument.Key] = argument.Value;
            Log(item);
        }

        public void GenerateCollectionOperationAPILogItem(string name, CollectionGetChunkResponse chunk, int result, TimeSpan executionTime,
            string clientId, string clientIp, string exceptionMessage, int methodOverload)
        {
            APILogItem item = NewItem(executionTime, clientId, clientIp, exceptionMessage);
            item.Arguments["name"] = name;
            // A chunk read logs the number of entries in the chunk and ignores result. For
            // example, a chunk of 5 entries logs "5" even when result is 0. With no chunk, the
            // integer result is logged.
            item.Arguments["result"] = chunk != null ? chunk.data.Count.ToString() : result.ToString();
            item.Arguments["overload"] = methodOverload.ToString();
            Log(item);
        }

        /// <summary>A batch of a bridge's operations applied on the cache: their codes, and whether they came compressed.</summary>
        public void GeneratHybridBulkAPILogItem(List<string> bridgeOpCodes, bool isCompressed, int methodOverload, string exceptionMessage, TimeSpan executionTime,
            string clientId, string clientIp)
        {
            APILogItem item = NewItem(executionTime, clientId, clientIp, exceptionMessage);
            // Codes are joined with commas, so ["A","B"] logs "A,B" and an empty list logs an
            // empty string. A null list throws ArgumentNullException from string.Join.
            item.Arguments["operations"] = string.Join(",", bridgeOpCodes);
            item.Arguments["compressed"] = isCompressed.ToString();
            item.Arguments["overload"] = methodOverload.ToString();
            Log(item);
        }

        /// <summary>What the log shows of an item's expiration and tags.</summary>
        public Hashtable GetDependencyExpirationAndQueryInfo(ExpirationHint expirationHint, Hashtable queryInfo)
        {
            Hashtable info = new Hashtable();
            if (expirationHint != null)
                info["expiration"] = expirationHint.GetType().Name;
            if (queryInfo != null)
                foreach (DictionaryEntry entry in queryInfo)
                    info[entry.Key] = ((ICollection)entry.Value).Count.ToString();
            return info;
        }

        public void GenerateCreateCollectionManagementAPILogItem(string name, DataTypeAttributes attributes, Hashtable info, WriteThruOptions writeThruOptions,
            long initialValue, TimeSpan executionTime, string clientId, string clientIp, string exceptionMessage, int methodOverload)
        {
            APILogItem item = NewItem(executionTime, clientId, clientIp, exceptionMessage);
            item.Arguments["name"] = name;
            if (attributes != null)
            {
                item.Arguments["priority"] = attributes.priority.ToString();
                // The group must be non-null here, and an empty group is left out of the item.
                if (attributes.group.Length > 0) item.Arguments["group"] = attributes.group;
            }
            if (info != null)
                foreach (DictionaryEntry entry in info)
                    item.Arguments[entry.Key.ToString()] = entry.Value.ToString();
            if (writeThruOptions != null)
                item.Arguments["writethruoptions"] = writeThruOptions.Mode.ToString();
            // The initial value is stored as the number itself, while the other arguments here are
            // strings.
            item.Arguments["initialvalue"] = initialValue;
            item.Arguments["overload"] = methodOverload.ToString();
            Log(item);
        }

        public void GenerateGetCollectionManagementAPILogItem(string name, ReadThruOptions readThruOptions, TimeSpan executionTime,
            string clientId, string clientIp, string exceptionMessage, int methodOverload)
        {
            APILogItem item = NewItem(executionTime, clientId, clientIp, exceptionMessage);
            item.Arguments["name"] = name;
            if (readThruOptions != null)
                item.Arguments["readthruoptions"] = readThruOptions.Mode.ToString();
            item.Arguments["overload"] = methodOverload.ToString();
            Log(item);
        }

        public void GenerateCollectionNotification(string name, short addCallbackId, short updateCallbackId, short removeCallbackId,
            string exceptionMessage, TimeSpan executionTime, string clientId, string clientIp)
        {
            APILogItem item = NewItem(executionTime, clientId, clientIp, exceptionMessage);
            item.Arguments["name"] = name;
            item.Arguments["addcallback"] = addCallbackId.ToString();
            item.Arguments["updatecallback"] = updateCallbackId.ToString();
            item.Arguments["removecallback"] = removeCallbackId.ToString();
            Log(item);
        }

        private APILogItem NewItem(TimeSpan executionTime, string clientId, string clientIp, string exceptionMessage)
        {
            // LoggingTime uses the server's local clock.
            return new APILogItem
            {
                MethodName = _methodName,
                LoggingTime = DateTime.Now,
                ExecutionTime = executionTime,
                ClientID = clientId,
                ClientIP = clientIp,
                ExceptionMessage = exceptionMessage
            };
        }

        private static void Log(APILogItem item)
        {
            // The manager is read once into a local, so a reset to null between the check and the
            // call cannot make the call on null.
            APILogManager log = APILogManager.APILogManger;
            if (log != null) log.Log(item);
        }
    }
}

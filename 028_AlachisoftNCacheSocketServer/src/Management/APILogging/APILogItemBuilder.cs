using System;
using System.Collections.Generic;
using Alachisoft.NCache.Common.Protobuf;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.SocketServer.RuntimeLogging;

namespace Alachisoft.NCache.Management.APILogging
{
    /// <summary>Builds the log item of one handled command and hands it to the API log.</summary>
    public class APILogItemBuilder
    {
        private readonly string _methodName;

        public APILogItemBuilder(string methodName)
        {
            _methodName = methodName;
        }

        public void GenerateLogDictListAPILogItem(TimeSpan executionTime, string clientId, string clientIp, string exceptionMessage,
            WriteThruOptions writeThruOptions, Dictionary<string, string> arguments)
        {
            APILogItem item = NewItem(executionTime, clientId, clientIp, exceptionMessage);
            if (writeThruOptions != null)
                item.Arguments["writethruoptions"] = writeThruOptions.Mode.ToString();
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
            item.Arguments["result"] = chunk != null ? chunk.data.Count.ToString() : result.ToString();
            item.Arguments["overload"] = methodOverload.ToString();
            Log(item);
        }

        private APILogItem NewItem(TimeSpan executionTime, string clientId, string clientIp, string exceptionMessage)
        {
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
            APILogManager log = APILogManager.APILogManger;
            if (log != null) log.Log(item);
        }
    }
}

using System;
using System.Collections;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Common.Monitoring.APILogging
{
    /// <summary>
    /// One logged API call; the message is the text of the exception it ended with, if any.
    /// </summary>
    [Serializable]
    public class APIRuntimeLogItem : ICompactSerializable
    {
        public APIRuntimeLogItem(string exceptionMessage)
        {
            ExceptionMessage = exceptionMessage;
        }

        public string ExceptionMessage { get; set; }

        /// <summary>The server that logged the call.</summary>
        public string InstanceID { get; set; }
        public string ClientID { get; set; }
        public string ClientNode { get; set; }
        public DateTime GeneratedTime { get; set; }
        public TimeSpan ExecutionTime { get; set; }
        public string MethodName { get; set; }
        /// <summary>The client API class the method belongs to; null for the cache's own.</summary>
        public string Class { get; set; }
        /// <summary>Which overload of the method was called, numbered from 1.</summary>
        public int MethodOverload { get; set; }
        /// <summary>The call's arguments by parameter name.</summary>
        public Hashtable RuntimeParameters { get; set; }

        public void Serialize(CompactWriter writer)
        {
            writer.WriteObject(ExceptionMessage);
            writer.WriteObject(InstanceID);
            writer.WriteObject(ClientID);
            writer.WriteObject(ClientNode);
            writer.Write(GeneratedTime);
            writer.Write(ExecutionTime);
            writer.WriteObject(MethodName);
            writer.WriteObject(Class);
            writer.Write(MethodOverload);
            writer.WriteObject(RuntimeParameters);
        }

        public void Deserialize(CompactReader reader)
        {
            ExceptionMessage = (string)reader.ReadObject();
            InstanceID = (string)reader.ReadObject();
            ClientID = (string)reader.ReadObject();
            ClientNode = (string)reader.ReadObject();
            GeneratedTime = reader.ReadDateTime();
            ExecutionTime = reader.ReadTimeSpan();
            MethodName = (string)reader.ReadObject();
            Class = (string)reader.ReadObject();
            MethodOverload = reader.ReadInt32();
            RuntimeParameters = (Hashtable)reader.ReadObject();
        }
    }
}

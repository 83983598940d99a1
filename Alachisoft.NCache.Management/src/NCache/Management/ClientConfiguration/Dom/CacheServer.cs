using System;
using System.Collections.Generic;
using Alachisoft.NCache.Common.Configuration;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Management.ClientConfiguration.Dom
{
    /// <summary>A server a client connects to, and its place in the order the client tries them (0 first).</summary>
    [Serializable]
    public class CacheServer : ICompactSerializable
    {
        [ConfigurationAttribute("name")]
        public string ServerName { get; set; }

        [ConfigurationAttribute("priority")]
        public int Priority { get; set; }

        public void Serialize(CompactWriter writer)
        {
            writer.Write(ServerName);
            writer.Write(Priority);
        }

        public void Deserialize(CompactReader reader)
        {
            ServerName = reader.ReadString();
            Priority = reader.ReadInt32();
        }
    }

    /// <summary>The servers of a cache by priority, as sent to a client node.</summary>
    [Serializable]
    public class CacheServerList : ICompactSerializable
    {
        public Dictionary<int, CacheServer> ServersList { get; set; }

        public CacheServerList() { }

        public CacheServerList(Dictionary<int, CacheServer> serversList)
        {
            ServersList = serversList;
        }

        public void Serialize(CompactWriter writer)
        {
            writer.WriteObject(ServersList);
        }

        public void Deserialize(CompactReader reader)
        {
            ServersList = reader.ReadObjectAs<Dictionary<int, CacheServer>>();
        }
    }
}

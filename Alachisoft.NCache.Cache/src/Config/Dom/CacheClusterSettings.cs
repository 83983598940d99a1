using System;
using System.Collections.Generic;
using System.Xml;
using Alachisoft.NCache.Common.Configuration;

namespace Alachisoft.NCache.Config.Dom
{
    /// <summary>
    /// How the members of a clustered cache reach each other:
    /// <code>
    /// &lt;cache-topology topology="partitioned-replica"&gt;
    ///   &lt;cluster-settings operation-timeout="60"&gt;   (seconds)
    ///     &lt;channel tcp-port="7800"/&gt;   (this member's port; its replica listens on the next one)
    ///   &lt;/cluster-settings&gt;
    /// &lt;/cache-topology&gt;
    /// </code>
    /// </summary>
    [Serializable]
    public class CacheClusterSettings
    {
        /// <summary>Seconds a call to another member waits for its answer.</summary>
        [ConfigurationAttribute("operation-timeout")]
        public int OpTimeout { get; set; } = 60;

        [ConfigurationSection("channel")]
        public ClusterChannelSettings Channel { get; set; } = new ClusterChannelSettings();

        /// <summary>Whether a write waits for the replica; none when the settings name none.</summary>
        [ConfigurationSection("replication-strategy")]
        public ReplicationStrategy ReplicationStrategy { get; set; }

        /// <summary>Whether the members of a cluster that split find each other's splits and merge them; off when the settings name none.</summary>
        [ConfigurationSection("split-brain-recovery")]
        public ClusterSplitSetting SplitBrainRecovery { get; set; }

        /// <summary>The topology of the cache these settings belong to (its cache-topology's), as the perfmon logger reads it.</summary>
        public string Topology { get; set; }

        internal static CacheClusterSettings Load(XmlElement element)
        {
            CacheClusterSettings cluster = new CacheClusterSettings();
            cluster.OpTimeout = CacheServerConfig.Number(element, "operation-timeout", cluster.OpTimeout);
            XmlElement channel = element["channel"];
            if (channel != null)
                cluster.Channel.TcpPort = CacheServerConfig.Number(channel, "tcp-port", cluster.Channel.TcpPort);
            XmlElement splitBrain = element[ConfigurationAttributeNames.CLUSTER_SPLIT_DECTETION];
            if (splitBrain != null)
            {
                cluster.SplitBrainRecovery = new ClusterSplitSetting();
                cluster.SplitBrainRecovery.IsAutoRecoveryEnabled = string.Equals(CacheServerConfig.Attribute(splitBrain, ConfigurationAttributeNames.CLUSTER_SPLIT_ENABLE), "true", StringComparison.OrdinalIgnoreCase);
                cluster.SplitBrainRecovery.DetectionInterval = CacheServerConfig.Number(splitBrain, ConfigurationAttributeNames.CLUSTER_SPLIT_INTERVAL, cluster.SplitBrainRecovery.DetectionInterval);
            }
            return cluster;
        }
    }

    /// <summary>
    /// <code>&lt;split-brain-recovery enable="True" detection-interval="60"/&gt;</code> (seconds between
    /// two searches for other splits of the cluster).
    /// </summary>
    [Serializable]
    public class ClusterSplitSetting
    {
        [ConfigurationAttribute(ConfigurationAttributeNames.CLUSTER_SPLIT_ENABLE)]
        public bool IsAutoRecoveryEnabled { get; set; }

        [ConfigurationAttribute(ConfigurationAttributeNames.CLUSTER_SPLIT_INTERVAL)]
        public int DetectionInterval { get; set; } = 60;

        public int GetMillSecondinterval
        {
            get { return DetectionInterval * 1000; }
        }
    }

    [Serializable]
    public class ReplicationStrategy
    {
        [ConfigurationAttribute("synchronous")]
        public bool ReplicateSynchronous { get; set; }
    }

    [Serializable]
    public class ClusterChannelSettings
    {
        [ConfigurationAttribute("tcp-port")]
        public int TcpPort { get; set; } = 7800;
    }

    /// <summary>
    /// A server the cache is deployed on:
    /// <code>
    /// &lt;cache-deployment&gt;&lt;servers&gt;&lt;server-node ip="127.0.0.1" port="7800"/&gt;&lt;/servers&gt;&lt;/cache-deployment&gt;
    /// </code>
    /// The port is the member's cluster port, where it differs from this member's (members on one machine).
    /// </summary>
    [Serializable]
    public class CacheDeploymentServer
    {
        public string IP { get; set; }

        /// <summary>0 where the member uses the cluster port of this configuration.</summary>
        public int Port { get; set; }

        internal static List<CacheDeploymentServer> LoadAll(XmlElement deployment)
        {
            List<CacheDeploymentServer> servers = new List<CacheDeploymentServer>();
            foreach (XmlElement node in deployment.GetElementsByTagName("server-node"))
                servers.Add(new CacheDeploymentServer { IP = CacheServerConfig.Attribute(node, "ip"), Port = CacheServerConfig.Number(node, "port", 0) });
            return servers;
        }
    }
}

/*
 * Declares the fixed value sets the tools' common code uses for access levels, logging,
 * serialization, client caches, replication, encryption providers, eviction, topology, licensing,
 * bridge states and configuration kinds. Most members take implicit numbers counting from zero in
 * declaration order, so inserting or reordering a member changes the numbers behind the later
 * ones. A few enums pin their numbers explicitly instead.
 */
using System;

namespace Alachisoft.NCache.Tools.Common
{
    public enum AccessLevelSecurity
    {
        Admin,
        Cache
    }

    public enum LoggingType
    {
        Cache,
        Client
    }
    public enum SerializationFormatParam
    {
        Json
    }
    public enum ClientCacheFormat
    {
        Object,
        Serialized
    }
    public enum ClientCacheType
    {
        Regular,
        FullData
    }
    public enum ReplicationStrategyParam
    {
        Async,
        Sync
    }

    public enum LogLevelParam
    {
        Error,
        Detail
    }

    public enum EncryptionProviderType
    {
        TripleDES192,
        TripleDES128,
        AES128,
        AES192,
        AESFIPS128,
        AESFIPS192,
        AES256,
        AESFIPS256
    }

    public enum ClientEndpointType
    {
        LoadBalancer
    }
   
    public enum CacheSettingsParam
    {
        AutoStart,
    }
    public enum PersistenceProviderTypeParm
    {
        NCachePersistence
    }
    public enum EvictionPolicyParam
    {
        LRU,
        LFU,
        Priority,
        None
    }
    public enum CacheTopologyParam
    {
        Local,
        Replicated,
        Partitioned,
        PartitionReplica,
    }
    public enum LicenseDuration
    {
        Standard,
        Hourly
    }
    public enum KeyTypeParam
    {
        License,
        Extension
    }
    public enum BridgeCacheConnectionParam
    {
        Connect,
        Disconnect
    }
    public enum BridgeNodeStatus
    {
        UN_REGISTERED,
        REGISTERED,
        /// <summary>
        /// UN_REGISTERED and REGISTERED take 0 and 1, and the pinned values leave 2, 4 and 6
        /// unnamed, so casting such an int gives a value with no name.
        /// </summary>
        STOPPED = 3,
        RUNNING = 5,
        UNAVAILABLE = 7,
    }
    public enum BridgeCaches
    {
        Duplicate,
        DoesnotExist,
        Exist,
    }
    public enum BridgeCacheStateParam
    {
        active,
        passive
    }
    public enum ConfigurationType
    {
        NCacheService, Security,
        Bridge, Cache, TLS, BridgeService, ExecutionService, Monitoring, OpenTelemetry, Alerts, EmailTemplate, PostActions, Resp,
        Service,
        /// <summary>
        /// All takes 14, after every single kind, and keeps that number only while no member is
        /// inserted before it.
        /// </summary>
        All
    }
    public enum RegisterationType
    {
        Server = 0,
        Client = 1,
        Developer = 2
    }
    /// <summary>
    /// Server and Client have the same numbers as in RegisterationType, which also has Developer as
    /// 2.
    /// </summary>
    public enum ActivationRegisterationType
    {
        Server = 0,
        Client = 1,
    }

    /// <summary>
    /// Binary choice of the form yes/no
    /// </summary>
    public enum BinaryChoice
    {
        Yes,
        No
    }

}

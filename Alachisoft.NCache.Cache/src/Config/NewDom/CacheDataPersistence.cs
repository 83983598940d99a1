/*
 * Holds a cache's persistence store settings (store name, provider type and connection string, and
 * the batch interval, retry count and longer interval) and moves them between three forms. Load
 * reads them from the data-persistence element, and Serialize and Deserialize carry them in
 * compact form in one fixed field order. GetProperties turns them into nested Hashtables keyed by
 * the same configuration names. Where the XML leaves out a child or an attribute, the defaults set
 * on OperationSetting (1000, 3, 60) stand.
 */
using System;
using System.Collections;
using System.Xml;
using Alachisoft.NCache.Common.Configuration;
using Alachisoft.NCache.Config.NewDom.Persistence;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;
using CacheServerConfig = Alachisoft.NCache.Config.Dom.CacheServerConfig;

namespace Alachisoft.NCache.Config.NewDom
{
    /// <summary>
    /// A cache's persistence store, the <c>data-persistence</c> element of its <c>cache-settings</c>:
    /// <code>
    /// &lt;data-persistence store-name="demoStore"&gt;
    ///   &lt;provider-settings provider-type="LiteDB" connection-string="..."/&gt;
    ///   &lt;operation-setting persistence-interval="1000" persistence-retries="3" persistence-interval-longer="60"/&gt;
    /// &lt;/data-persistence&gt;
    /// </code>
    /// The connection string is the provider's, encrypted and in base64, as the store's creation
    /// hands it out. persistence-interval is in milliseconds, persistence-interval-longer (used after
    /// persistence-retries failed batches) in seconds.
    /// </summary>
    [Serializable]
    public class CacheDataPersistence : ICompactSerializable
    {
        [ConfigurationAttribute(ConfigurationAttributeNames.STORE_NAME)]
        public string StoreName { get; set; }

        [ConfigurationSection(ConfigurationAttributeNames.PROVIDER_SETTINGS)]
        public PersistanceProviderSettings PersistanceProviderSetting { get; set; } = new PersistanceProviderSettings();

        [ConfigurationSection(ConfigurationAttributeNames.PERSISTENCE_OPERATION_SETTINGS)]
        public OperationSetting OperationSetting { get; set; } = new OperationSetting();

        /// <summary>
        /// The strings go through WriteObject so a null name, type or connection string survives
        /// the round trip; the three numbers follow as plain ints, and Deserialize must read in
        /// exactly this order.
        /// </summary>
        public void Serialize(CompactWriter writer)
        {
            writer.WriteObject(StoreName);
            writer.WriteObject(PersistanceProviderSetting?.ProviderType);
            writer.WriteObject(PersistanceProviderSetting?.ConnectionString);
            writer.Write(OperationSetting.PersistenceInterval);
            writer.Write(OperationSetting.PersistenceRetries);
            writer.Write(OperationSetting.PersistenceIntervalLonger);
        }

        public void Deserialize(CompactReader reader)
        {
            StoreName = reader.ReadObject() as string;
            // New settings objects are built rather than the existing ones filled, so nothing from
            // the instance's earlier state survives.
            PersistanceProviderSetting = new PersistanceProviderSettings
            {
                ProviderType = reader.ReadObject() as string,
                ConnectionString = reader.ReadObject() as string
            };
            OperationSetting = new OperationSetting
            {
                PersistenceInterval = reader.ReadInt32(),
                PersistenceRetries = reader.ReadInt32(),
                PersistenceIntervalLonger = reader.ReadInt32()
            };
        }

        internal static CacheDataPersistence Load(XmlElement element)
        {
            CacheDataPersistence persistence = new CacheDataPersistence();
            persistence.StoreName = CacheServerConfig.Attribute(element, ConfigurationAttributeNames.STORE_NAME);

            // The indexer returns the first child element of that name, or null, in which case the
            // provider settings stay empty.
            XmlElement provider = element[ConfigurationAttributeNames.PROVIDER_SETTINGS];
            if (provider != null)
            {
                persistence.PersistanceProviderSetting.ProviderType = CacheServerConfig.Attribute(provider, ConfigurationAttributeNames.PERSISTENCE_PROVIDER_TYPE);
                persistence.PersistanceProviderSetting.ConnectionString = CacheServerConfig.Attribute(provider, ConfigurationAttributeNames.PERSISTENCE_PROVIDER_CONNECTION_STRING);
            }

            XmlElement operations = element[ConfigurationAttributeNames.PERSISTENCE_OPERATION_SETTINGS];
            if (operations != null)
            {
                OperationSetting setting = persistence.OperationSetting;
                // Each current value is passed as the fallback, so an attribute that is left out
                // keeps its default: an operation-setting with only the retries attribute set to 5
                // gives 1000, 5, 60.
                setting.PersistenceInterval = CacheServerConfig.Number(operations, ConfigurationAttributeNames.PERSISTENCE_OPERATION_BATCH_INTERVAL, setting.PersistenceInterval);
                setting.PersistenceRetries = CacheServerConfig.Number(operations, ConfigurationAttributeNames.PERSISTENCE_OPERATION_BATCH_FAILOVER_RETRIES, setting.PersistenceRetries);
                setting.PersistenceIntervalLonger = CacheServerConfig.Number(operations, ConfigurationAttributeNames.PERSISTENCE_OPERATION_FAILOVER_INTERVAL, setting.PersistenceIntervalLonger);
            }
            return persistence;
        }

        /// <summary>The settings as the persistence store reads them, under <c>data-persistence</c>.</summary>
        internal Hashtable GetProperties()
        {
            Hashtable provider = new Hashtable();
            // A null provider type or connection string is left out of the table rather than
            // stored as null, so that key is simply absent.
            if (PersistanceProviderSetting?.ProviderType != null)
                provider[ConfigurationAttributeNames.PERSISTENCE_PROVIDER_TYPE] = PersistanceProviderSetting.ProviderType;
            if (PersistanceProviderSetting?.ConnectionString != null)
                provider[ConfigurationAttributeNames.PERSISTENCE_PROVIDER_CONNECTION_STRING] = PersistanceProviderSetting.ConnectionString;

            // A null OperationSetting falls back to the defaults, so the operations table always
            // has all three numbers.
            OperationSetting setting = OperationSetting ?? new OperationSetting();
            Hashtable operations = new Hashtable();
            operations[ConfigurationAttributeNames.PERSISTENCE_OPERATION_BATCH_INTERVAL] = setting.PersistenceInterval;
            operations[ConfigurationAttributeNames.PERSISTENCE_OPERATION_BATCH_FAILOVER_RETRIES] = setting.PersistenceRetries;
            operations[ConfigurationAttributeNames.PERSISTENCE_OPERATION_FAILOVER_INTERVAL] = setting.PersistenceIntervalLonger;

            // The result nests the two tables under the provider and operation keys, which are
            // always present, beside the store name when it is set; a default instance gives an
            // empty provider table and operations 1000, 3, 60.
            Hashtable persistence = new Hashtable();
            if (StoreName != null)
                persistence[ConfigurationAttributeNames.STORE_NAME] = StoreName;
            persistence[ConfigurationAttributeNames.PROVIDER_SETTINGS] = provider;
            persistence[ConfigurationAttributeNames.PERSISTENCE_OPERATION_SETTINGS] = operations;
            return persistence;
        }
    }
}

namespace Alachisoft.NCache.Config.NewDom.Persistence
{
    /// <summary>The store's provider, <c>provider-settings</c> of <c>data-persistence</c>.</summary>
    [Serializable]
    public class PersistanceProviderSettings
    {
        [ConfigurationAttribute(ConfigurationAttributeNames.PERSISTENCE_PROVIDER_TYPE)]
        public string ProviderType { get; set; }

        [ConfigurationAttribute(ConfigurationAttributeNames.PERSISTENCE_PROVIDER_CONNECTION_STRING)]
        public string ConnectionString { get; set; }
    }

    /// <summary>How the queued changes go to the store, <c>operation-setting</c> of <c>data-persistence</c>.</summary>
    [Serializable]
    public class OperationSetting
    {
        [ConfigurationAttribute(ConfigurationAttributeNames.PERSISTENCE_OPERATION_BATCH_INTERVAL)]
        public int PersistenceInterval { get; set; } = 1000;

        [ConfigurationAttribute(ConfigurationAttributeNames.PERSISTENCE_OPERATION_BATCH_FAILOVER_RETRIES)]
        public int PersistenceRetries { get; set; } = 3;

        [ConfigurationAttribute(ConfigurationAttributeNames.PERSISTENCE_OPERATION_FAILOVER_INTERVAL)]
        public int PersistenceIntervalLonger { get; set; } = 60;
    }
}

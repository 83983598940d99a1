using System;
using System.Collections;
using System.Xml;
using Alachisoft.NCache.Common.Configuration;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Config.Dom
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
    public class DataPersistence : ICompactSerializable
    {
        [ConfigurationAttribute(ConfigurationAttributeNames.STORE_NAME)]
        public string StoreName { get; set; }

        [ConfigurationAttribute(ConfigurationAttributeNames.PERSISTENCE_PROVIDER_TYPE)]
        public string ProviderType { get; set; }

        [ConfigurationAttribute(ConfigurationAttributeNames.PERSISTENCE_PROVIDER_CONNECTION_STRING)]
        public string ConnectionString { get; set; }

        [ConfigurationAttribute(ConfigurationAttributeNames.PERSISTENCE_OPERATION_BATCH_INTERVAL)]
        public int PersistenceInterval { get; set; } = 1000;

        [ConfigurationAttribute(ConfigurationAttributeNames.PERSISTENCE_OPERATION_BATCH_FAILOVER_RETRIES)]
        public int PersistenceRetries { get; set; } = 3;

        [ConfigurationAttribute(ConfigurationAttributeNames.PERSISTENCE_OPERATION_FAILOVER_INTERVAL)]
        public int PersistenceIntervalLonger { get; set; } = 60;

        public void Serialize(CompactWriter writer)
        {
            writer.WriteObject(StoreName);
            writer.WriteObject(ProviderType);
            writer.WriteObject(ConnectionString);
            writer.Write(PersistenceInterval);
            writer.Write(PersistenceRetries);
            writer.Write(PersistenceIntervalLonger);
        }

        public void Deserialize(CompactReader reader)
        {
            StoreName = reader.ReadObject() as string;
            ProviderType = reader.ReadObject() as string;
            ConnectionString = reader.ReadObject() as string;
            PersistenceInterval = reader.ReadInt32();
            PersistenceRetries = reader.ReadInt32();
            PersistenceIntervalLonger = reader.ReadInt32();
        }

        internal static DataPersistence Load(XmlElement element)
        {
            DataPersistence persistence = new DataPersistence();
            persistence.StoreName = CacheServerConfig.Attribute(element, ConfigurationAttributeNames.STORE_NAME);

            XmlElement provider = element[ConfigurationAttributeNames.PROVIDER_SETTINGS];
            if (provider != null)
            {
                persistence.ProviderType = CacheServerConfig.Attribute(provider, ConfigurationAttributeNames.PERSISTENCE_PROVIDER_TYPE);
                persistence.ConnectionString = CacheServerConfig.Attribute(provider, ConfigurationAttributeNames.PERSISTENCE_PROVIDER_CONNECTION_STRING);
            }

            XmlElement operations = element[ConfigurationAttributeNames.PERSISTENCE_OPERATION_SETTINGS];
            if (operations != null)
            {
                persistence.PersistenceInterval = CacheServerConfig.Number(operations, ConfigurationAttributeNames.PERSISTENCE_OPERATION_BATCH_INTERVAL, persistence.PersistenceInterval);
                persistence.PersistenceRetries = CacheServerConfig.Number(operations, ConfigurationAttributeNames.PERSISTENCE_OPERATION_BATCH_FAILOVER_RETRIES, persistence.PersistenceRetries);
                persistence.PersistenceIntervalLonger = CacheServerConfig.Number(operations, ConfigurationAttributeNames.PERSISTENCE_OPERATION_FAILOVER_INTERVAL, persistence.PersistenceIntervalLonger);
            }
            return persistence;
        }

        /// <summary>The settings as the persistence store reads them, under <c>data-persistence</c>.</summary>
        internal Hashtable GetProperties()
        {
            Hashtable provider = new Hashtable();
            if (ProviderType != null)
                provider[ConfigurationAttributeNames.PERSISTENCE_PROVIDER_TYPE] = ProviderType;
            if (ConnectionString != null)
                provider[ConfigurationAttributeNames.PERSISTENCE_PROVIDER_CONNECTION_STRING] = ConnectionString;

            Hashtable operations = new Hashtable();
            operations[ConfigurationAttributeNames.PERSISTENCE_OPERATION_BATCH_INTERVAL] = PersistenceInterval;
            operations[ConfigurationAttributeNames.PERSISTENCE_OPERATION_BATCH_FAILOVER_RETRIES] = PersistenceRetries;
            operations[ConfigurationAttributeNames.PERSISTENCE_OPERATION_FAILOVER_INTERVAL] = PersistenceIntervalLonger;

            Hashtable persistence = new Hashtable();
            if (StoreName != null)
                persistence[ConfigurationAttributeNames.STORE_NAME] = StoreName;
            persistence[ConfigurationAttributeNames.PROVIDER_SETTINGS] = provider;
            persistence[ConfigurationAttributeNames.PERSISTENCE_OPERATION_SETTINGS] = operations;
            return persistence;
        }
    }
}

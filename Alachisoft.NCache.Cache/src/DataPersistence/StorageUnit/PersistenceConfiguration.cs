/*
 * Turns the cache's "data-persistence" configuration dictionary into typed settings: the store
 * name, the provider type and connection string, and the batch and retry timings. The constructor
 * picks out that sub-dictionary and hands it to ReadConfiguration, which fills the properties
 * once. Any failure while reading surfaces as a ConfigurationException that carries only the
 * original message. Operation timings are grouped in a value-type struct that is built whole and
 * then assigned.
 */
using System;
using System.Collections;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Runtime.Exceptions;

namespace Alachisoft.NCache.DataPersistence.StorageUnit
{
    /// <summary>
    /// Integer timings and retry counts for persistence operations; any key the configuration omits
    /// stays 0, the struct default.
    /// </summary>
    internal struct PersistenceOperationsSettings
    {
        public int LoadRetries { get; internal set; }
        public int LoadRetryInterval { get; internal set; }
        public int BatchInterval { get; internal set; }
        public int BatchFailoverRetries { get; internal set; }
        public int FailoverInterval { get; internal set; }
    }

    internal class PersistenceConfiguration
    {
        public bool IsPersistenceEnabled { get; private set; }

        public String StoreName { get; private set; }

        public int PersistenceQueueSize { get; private set; }

        public PersistenceProviderType ProviderType { get; private set; }

        public String ConnectionString { get; set; }

        public CustomPersistenceProviderSettings CustomProviderSettings { get; private set; }

        public PersistenceOperationsSettings PersistenceOperationSetting { get; private set; }

        /// <summary>
        /// The cacheName argument is not consulted; only the "data-persistence" entry of properties
        /// is read. If that entry is absent and the dictionary returns null for it, as Hashtable
        /// does, the first lookup in ReadConfiguration throws inside its try and is reported as a
        /// ConfigurationException.
        /// </summary>
        public PersistenceConfiguration(String cacheName, IDictionary properties)
        {
            IDictionary dataPersistenceProperties = (IDictionary)properties["data-persistence"];
            ReadConfiguration(dataPersistenceProperties);
        }

        public long CacheSize { get; internal set; }

        private void ReadConfiguration(IDictionary settings)
        {
            try
            {
                // Set true as soon as reading starts, whatever the settings contain.
                IsPersistenceEnabled = true;

                if (settings.Contains("store-name"))
                {
                    StoreName = settings["store-name"].ToString();
                }

                if (settings.Contains("provider-settings"))
                {
                    // The as cast yields null for any dictionary that is not a Hashtable, which
                    // skips this whole block, including the connection-string check below.
                    Hashtable providerSettings = settings["provider-settings"] as Hashtable;
                    if (providerSettings != null)
                    {
                        if (providerSettings.ContainsKey("provider-type"))
                        {
                            string persistenceProvider = providerSettings["provider-type"].ToString();
                            ProviderType = PersistenceProviderTypeUtil.GetPersistenceProvider(persistenceProvider);
                        }

                        if (providerSettings.ContainsKey("connection-string"))
                        {
                            ConnectionString = providerSettings["connection-string"].ToString();
                        }

                        // The message names ProviderType, which keeps its default enum value when
                        // provider-type is missing.
                        if (string.IsNullOrWhiteSpace(ConnectionString))
                        {
                            throw new Exception($"Connection String cannot be null or empty for {ProviderType} store.");
                        }
                    }

                }

                if (settings.Contains("operation-setting"))
                {
                    Hashtable operationSettings = settings["operation-setting"] as Hashtable;
                    if (operationSettings != null)
                    {
                        // Built in a local first because the PersistenceOperationSetting property
                        // returns a copy of the struct; setting members through the property would
                        // not compile.
                        PersistenceOperationsSettings persistenceOperationsSettings = new PersistenceOperationsSettings();

                        // Load retry values come from the service configuration, not from this
                        // section.
                        persistenceOperationsSettings.LoadRetryInterval = ServiceConfiguration.LoadBucketRetryInterval;
                        persistenceOperationsSettings.LoadRetries = ServiceConfiguration.LoadBucketRetries;

                        if (operationSettings.ContainsKey("persistence-interval"))
                        {
                            // Example: a value of "5" gives a BatchInterval of 5; a non-numeric
                            // string throws a FormatException, which the catch below wraps.
                            persistenceOperationsSettings.BatchInterval = Convert.ToInt32(operationSettings["persistence-interval"]);
                        }
                        if (operationSettings.ContainsKey("persistence-retries"))
                        {
                            persistenceOperationsSettings.BatchFailoverRetries = Convert.ToInt32(operationSettings["persistence-retries"]);
                        }
                        if (operationSettings.ContainsKey("persistence-interval-longer"))
                        {
                            persistenceOperationsSettings.FailoverInterval = Convert.ToInt32(operationSettings["persistence-interval-longer"]);
                        }

                        PersistenceOperationSetting = persistenceOperationsSettings;
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the message survives; the original exception type and stack trace are
                // dropped.
                throw new ConfigurationException(ex.Message);
            }
        }

    }

    internal struct CustomPersistenceProviderSettings
    {
        public String AssemblyName { get; internal set; }

        public String ClassName { get; internal set; }

        public String FullProviderName { get; internal set; }

        public IDictionary Parameters { get; internal set; }
    }
}

/*
 * Holds an encryption key and provider name read from the "encryption" entry of a properties
 * dictionary, and compact-serializes them as two strings in key then provider order.
 */
using System;
using System.Collections;

using Alachisoft.NCache.Runtime.Exceptions;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Common.DataPersistence
{
    [Serializable]
    public class EncryptionConfiguration : ICompactSerializable
    {
        public string Key { get; set; }
        public string Provider { get; set; }

        /// <summary>
        /// A null properties dictionary leaves Key and Provider null.
        /// </summary>
        public EncryptionConfiguration(string cacheName, IDictionary properties)
        {
            if (properties != null)
            {
                ReadConfiguration((IDictionary)properties["encryption"]);
            }
        }

        /// <summary>
        /// A missing entry leaves its property unchanged. Any exception while reading, such as from
        /// a null settings dictionary, is rethrown as ConfigurationException carrying only its
        /// message.
        /// </summary>
        private void ReadConfiguration(IDictionary settings)
        {
            try
            {
                if (settings.Contains("key"))
                    Key = settings["key"].ToString();

                if (settings.Contains("provider"))
                    Provider = settings["provider"].ToString();

            }
            catch (Exception exc)
            {
                throw new ConfigurationException(exc.Message);
            }
        }

        public void Deserialize(CompactReader reader)
        {
            this.Key = reader.ReadString();
            this.Provider = reader.ReadString();
            
        }

        public void Serialize(CompactWriter writer)
        {
            writer.Write(this.Key);
            writer.Write(this.Provider);
        }
    }
}

/*
 * Carries the name of a server-side provider and its string parameters, so the server can evaluate
 * the dependency. Serialize and Deserialize move both values through BinaryProtocolUtils in a
 * fixed order, and TotalSize reports how many bytes that takes.
 */
using System;
using System.Collections.Generic;
using Alachisoft.NCache.Runtime.BinaryProtocol;

namespace Alachisoft.NCache.Runtime.Dependencies
{
    /// <summary>
    /// A dependency evaluated by a provider deployed on the server, named by ProviderName and
    /// given Parameters. Body: the provider name, then the parameter dictionary.
    /// </summary>
    public class CustomDependency : CacheDependency
    {
        /// <summary>
        /// Leaves ProviderName and Parameters null. Both setters are private, so after construction
        /// only Deserialize sets them.
        /// </summary>
        public CustomDependency()
        {
        }

        public CustomDependency(string providerName, IDictionary<string, string> parameters)
        {
            ProviderName = providerName;
            Parameters = parameters;
        }

        public string ProviderName { get; private set; }

        public IDictionary<string, string> Parameters { get; private set; }

        public override DependencyType DependencyType => DependencyType.CustomDependency;

        /// <summary>
        /// A null Parameters is counted as 4 bytes; otherwise the dictionary's size comes from
        /// GetDictionaryByteCount. Any field added to Serialize needs a matching term here.
        /// </summary>
        public override int TotalSize => StringSize(ProviderName) + (Parameters == null ? 4 : BinaryProtocolUtils.GetDictionaryByteCount(Parameters));

        public override void Serialize(ref Span<byte> buffer)
        {
            BinaryProtocolUtils.WriteString(ref buffer, ProviderName);
            BinaryProtocolUtils.SerializeDictionary(ref buffer, Parameters);
        }

        public override void Deserialize(ref Span<byte> buffer)
        {
            ProviderName = BinaryProtocolUtils.ReadString(ref buffer);
            Parameters = BinaryProtocolUtils.DeserializeDictionary(ref buffer);
        }
    }
}

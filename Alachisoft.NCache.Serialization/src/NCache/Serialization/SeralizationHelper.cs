using System;
using System.Runtime.Serialization;

namespace Alachisoft.NCache.Serialization
{
    /// <summary>
    /// Binds the type names a compact buffer records to the registered compact types; other
    /// names are left to the reader.
    /// </summary>
    public class SeralizationHelper : SerializationBinder
    {
        public override Type BindToType(string assemblyName, string typeName)
        {
            return CompactFormatterServices.Binder.BindToType(assemblyName, typeName);
        }
    }
}

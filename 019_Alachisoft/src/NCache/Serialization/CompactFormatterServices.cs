using System;
using System.Collections.Concurrent;
using System.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Serialization
{
    /// <summary>
    /// Types registered for compact serialization. The compact format records each type by its
    /// full name and assembly; a registered type is read back by its full name alone, so both ends
    /// agree on it even when they compiled it into differently named assemblies.
    /// </summary>
    public static class CompactFormatterServices
    {
        private static readonly ConcurrentDictionary<string, Type> s_types = new ConcurrentDictionary<string, Type>();

        /// <summary>Resolves recorded names to registered types; others are left to the reader.</summary>
        internal static readonly SerializationBinder Binder = new RegisteredTypeBinder();

        /// <summary>
        /// Registers <paramref name="type"/>; an array type registers its element type, the name
        /// the format records for arrays. The handle of the handle-based format is not needed by
        /// this one, which names each type; a surrogate writes and reads the type's objects.
        /// </summary>
        public static void RegisterCompactType(Type type, short typeHandle, ISerializationSurrogate surrogate)
        {
            Type recorded = type.IsArray ? type.GetElementType() : type;
            s_types[recorded.FullName] = recorded;
            if (surrogate != null)
                CompactWriter.RegisterSurrogate(type, surrogate);
        }

        private sealed class RegisteredTypeBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                Type type;
                return s_types.TryGetValue(typeName, out type) ? type : null;
            }
        }
    }
}

using System;
using System.IO;
using Alachisoft.NCache.Runtime.BinaryProtocol;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Runtime.Dependencies
{
    /// <summary>
    /// Writes an extensible dependency as its assembly-qualified type name and the bytes of its
    /// state, and recreates it from them. The state is the dependency's own compact form when it
    /// implements ICompactSerializable; otherwise none is written (-1) and the object is rebuilt
    /// by its parameterless constructor.
    /// </summary>
    public class ExtensibleDependencySerializer
    {
        private string _typeName;
        private byte[] _state;

        public ExtensibleDependencySerializer()
        {
        }

        public ExtensibleDependencySerializer(ExtensibleDependency dependency)
        {
            Dependency = dependency;
            _typeName = dependency.GetType().AssemblyQualifiedName;
            if (dependency is ICompactSerializable compact)
            {
                using (MemoryStream stream = new MemoryStream())
                {
                    compact.Serialize(new CompactWriter(stream));
                    _state = stream.ToArray();
                }
            }
        }

        public ExtensibleDependency Dependency { get; private set; }

        public int TotalSize => 4 + BinaryProtocolUtils.GetByteCountUnsafe(_typeName) + 4 + (_state?.Length ?? 0);

        public void Serialize(ref Span<byte> buffer)
        {
            BinaryProtocolUtils.WriteString(ref buffer, _typeName);
            BinaryProtocolUtils.Write(ref buffer, _state);
        }

        public void Deserialize(ref Span<byte> buffer)
        {
            _typeName = BinaryProtocolUtils.ReadString(ref buffer);
            _state = BinaryProtocolUtils.ReadBytes(ref buffer);

            Type type = Type.GetType(_typeName, true);
            if (!typeof(ExtensibleDependency).IsAssignableFrom(type))
                throw new InvalidDataException($"Type '{_typeName}' is not an extensible dependency.");

            Dependency = (ExtensibleDependency)Activator.CreateInstance(type, true);
            if (_state != null)
            {
                using (MemoryStream stream = new MemoryStream(_state))
                {
                    ((ICompactSerializable)Dependency).Deserialize(new CompactReader(stream));
                }
            }
        }
    }
}

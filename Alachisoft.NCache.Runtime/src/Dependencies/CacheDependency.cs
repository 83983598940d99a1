using System;
using System.Collections.Generic;
using Alachisoft.NCache.Runtime.BinaryProtocol;
using Alachisoft.NCache.Runtime.BinaryProtocol.Dependencies;

namespace Alachisoft.NCache.Runtime.Dependencies
{
    /// <summary>
    /// Base of every dependency an item can carry. On its own it is a composite: its body is the
    /// count of the dependencies it holds, then each of them as DependencyTypesHelper writes
    /// them. Subclasses write their own fields instead.
    /// </summary>
    public class CacheDependency : IBinaryProtocolSerializable
    {
        public List<CacheDependency> Dependencies { get; } = new List<CacheDependency>();

        public virtual DependencyType DependencyType => DependencyType.CacheDependency;

        public virtual int TotalSize
        {
            get
            {
                int size = 4;
                foreach (CacheDependency dependency in Dependencies)
                    size += DependencyTypesHelper.GetDependencySize(dependency);
                return size;
            }
        }

        public virtual void Serialize(ref Span<byte> buffer)
        {
            BinaryProtocolUtils.Write(ref buffer, Dependencies.Count);
            foreach (CacheDependency dependency in Dependencies)
                DependencyTypesHelper.SerializeDependency(ref buffer, dependency);
        }

        public virtual void Deserialize(ref Span<byte> buffer)
        {
            int count = BinaryProtocolUtils.ReadInt(ref buffer);
            for (int i = 0; i < count; i++)
                Dependencies.Add(DependencyTypesHelper.DeserializeDependency(ref buffer));
        }

        internal static int StringSize(string value)
        {
            return 4 + BinaryProtocolUtils.GetByteCountUnsafe(value);
        }
    }
}

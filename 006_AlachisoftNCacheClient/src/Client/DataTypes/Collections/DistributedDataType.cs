using System.Collections.Generic;
using Alachisoft.NCache.Common.Protobuf;
using DataTypesCommand = Alachisoft.NCache.Common.Protobuf.DataTypes;

namespace Alachisoft.NCache.Client.DataTypes
{
    /// <summary>What the data types of a client share: the name, the cache, and the commands they send.</summary>
    internal abstract class DistributedDataType
    {
        protected DistributedDataType(Cache cache, string key, DataTypeManagementCommand.Type type)
        {
            Cache = cache;
            Key = key;
            Type = type;
        }

        internal Cache Cache { get; }

        public string Key { get; }

        private DataTypeManagementCommand.Type Type { get; }

        public int Count
        {
            get { return Collection(CollectionCommand.Method.Count).intCollectionResponse.value; }
        }

        public void Clear()
        {
            Collection(CollectionCommand.Method.Clear);
        }

        internal DataTypeResponse Send(DataTypesCommand command)
        {
            return Send(Cache, command);
        }

        internal static DataTypeResponse Send(Cache cache, DataTypesCommand command)
        {
            return cache.Send(new Command { type = Command.Type.DATA_TYPE, dataTypes = command }).dataTypeResponse;
        }

        internal DataTypesCommand NewCommand()
        {
            return new DataTypesCommand { name = Key, lockInfo = new LockInfo() };
        }

        /// <summary>All the items, read chunk by chunk.</summary>
        internal IEnumerable<CollectionItem> Items()
        {
            int index = 0;
            int version = 0;
            while (true)
            {
                DataTypesCommand command = NewCommand();
                command.collectionCommand = new CollectionCommand
                {
                    type = Type,
                    method = CollectionCommand.Method.GetChunk,
                    collectionGetChunk = new CollectionGetChunk { index = index, version = version }
                };
                CollectionGetChunkResponse chunk = Send(command).collectionGetChunkResponse;
                foreach (CollectionItem item in chunk.data)
                    yield return item;
                if (chunk.isLastChunk || chunk.data.Count == 0) yield break;
                index = chunk.nextIndex;
                version = chunk.version;
            }
        }

        internal CollectionItem ToItem(object value)
        {
            byte flag;
            CollectionItem item = new CollectionItem();
            item.data.Add(ValueSerializer.Serialize(value, Cache.Name, out flag));
            return item;
        }

        /// <summary>A value of a data type: bytes the client stored as binary, or as RESP stores them.</summary>
        internal T FromItem<T>(CollectionItem item)
        {
            bool binary = typeof(T) == typeof(string) || typeof(T) == typeof(byte[]) || typeof(T) == typeof(object);
            return ValueSerializer.Deserialize<T>(item.data, binary ? ValueSerializer.BinaryFlag : 0, Cache.Name);
        }

        private DataTypeResponse Collection(CollectionCommand.Method method)
        {
            DataTypesCommand command = NewCommand();
            command.collectionCommand = new CollectionCommand { type = Type, method = method };
            return Send(command);
        }
    }
}

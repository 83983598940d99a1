/*
 * Creates or opens distributed lists and dictionaries. Each call sends one data-type management
 * command through the cache and then wraps the key in a client-side list or dictionary bound to
 * the same cache. Create returns the wrapper whatever the command answers. Get returns it unless
 * the answer says the key holds none.
 */
using Alachisoft.NCache.Client.DataTypes.Collections;
using Alachisoft.NCache.Common.Protobuf;
using DataTypesCommand = Alachisoft.NCache.Common.Protobuf.DataTypes;

namespace Alachisoft.NCache.Client.DataTypes
{
    internal sealed class DataTypeManager : IDataTypeManager
    {
        private readonly Cache _cache;

        internal DataTypeManager(Cache cache)
        {
            _cache = cache;
        }

        public IDistributedList<T> CreateList<T>(string key)
        {
            Manage(key, DataTypeManagementCommand.Type.List, DataTypeManagementCommand.Method.Create);
            return new DistributedList<T>(_cache, key);
        }

        public IDistributedList<T> GetList<T>(string key)
        {
            return Manage(key, DataTypeManagementCommand.Type.List, DataTypeManagementCommand.Method.Get) ? new DistributedList<T>(_cache, key) : null;
        }

        public IDistributedDictionary<TKey, TValue> CreateDictionary<TKey, TValue>(string key)
        {
            Manage(key, DataTypeManagementCommand.Type.Dictionary, DataTypeManagementCommand.Method.Create);
            return new DistributedDictionary<TKey, TValue>(_cache, key);
        }

        public IDistributedDictionary<TKey, TValue> GetDictionary<TKey, TValue>(string key)
        {
            return Manage(key, DataTypeManagementCommand.Type.Dictionary, DataTypeManagementCommand.Method.Get) ? new DistributedDictionary<TKey, TValue>(_cache, key) : null;
        }

        private bool Manage(string key, DataTypeManagementCommand.Type type, DataTypeManagementCommand.Method method)
        {
            // The key is sent both as the command's name and as the management command's name.
            // Lock info and attributes are sent empty.
            DataTypesCommand command = new DataTypesCommand
            {
                name = key,
                lockInfo = new LockInfo(),
                dataTypeManagementCommand = new DataTypeManagementCommand { name = key, type = type, method = method, dataTypeAttributes = new DataTypeAttributes() }
            };
            DataTypeResponse response = DistributedDataType.Send(_cache, command);
            // Only an explicit false success counts as a miss. A response with no bool collection
            // part is taken as success, so GetList and GetDictionary then return a wrapper.
            return response.boolCollectionResponse == null || response.boolCollectionResponse.success;
        }
    }
}

using System;
using Alachisoft.NCache.Client.DataTypes;
using Alachisoft.NCache.Common.Protobuf;
using Alachisoft.NCache.Runtime.Caching;

namespace Alachisoft.NCache.Client
{
    /// <summary>A cache on the service, reached over one connection to its client port.</summary>
    internal sealed class Cache : ICache
    {
        private readonly Connection _connection;
        private readonly MessagingService _messagingService;
        private readonly DataTypeManager _dataTypeManager;

        internal Cache(string name, Connection connection)
        {
            Name = name;
            _connection = connection;
            _messagingService = new MessagingService(this);
            _dataTypeManager = new DataTypeManager(this);
            _connection.EventReceived += _messagingService.OnEvent;
        }

        internal string Name { get; }

        public long Count
        {
            get { return Send(new Command { type = Command.Type.COUNT }).value.count; }
        }

        public IDataTypeManager DataTypeManager
        {
            get { return _dataTypeManager; }
        }

        public IMessagingService MessagingService
        {
            get { return _messagingService; }
        }

        internal MessagingService Messaging
        {
            get { return _messagingService; }
        }

        public void Add(string key, object value)
        {
            Add(key, new CacheItem(value));
        }

        public void Add(string key, CacheItem item)
        {
            Send(Store(Command.Type.ADD, key, item));
        }

        public void Insert(string key, object value)
        {
            Insert(key, new CacheItem(value));
        }

        public void Insert(string key, CacheItem item)
        {
            Send(Store(Command.Type.INSERT, key, item));
        }

        public T Get<T>(string key)
        {
            return Get<T>(key, null);
        }

        public T Get<T>(string key, ReadThruOptions readThruOptions)
        {
            Command get = KeyCommand(Command.Type.GET, key);
            if (readThruOptions != null)
            {
                get.keyCommand.readMode = (int)readThruOptions.Mode;
                get.keyCommand.providerName = readThruOptions.ProviderName;
            }
            ValueResponse value = Send(get).value;
            if (!value.found) return default(T);
            return ValueSerializer.Deserialize<T>(value.data, value.flag, Name);
        }

        public CacheItem GetCacheItem(string key)
        {
            ValueResponse value = Send(KeyCommand(Command.Type.GET, key)).value;
            if (!value.found) return null;
            return new CacheItem(ValueSerializer.Deserialize<object>(value.data, value.flag, Name));
        }

        public void Remove(string key)
        {
            Send(KeyCommand(Command.Type.REMOVE, key));
        }

        public bool Contains(string key)
        {
            return Send(KeyCommand(Command.Type.CONTAINS, key)).value.found;
        }

        public void Clear()
        {
            Send(new Command { type = Command.Type.CLEAR });
        }

        public void Dispose()
        {
            _connection.Dispose();
        }

        internal Response Send(Command command)
        {
            return _connection.Send(command);
        }

        private Command Store(Command.Type type, string key, CacheItem item)
        {
            if (key == null) throw new ArgumentNullException("key");
            if (item == null) throw new ArgumentNullException("item");
            if (item.Value == null) throw new ArgumentNullException("value");

            byte flag;
            AddCommand add = new AddCommand { key = key };
            add.data.Add(ValueSerializer.Serialize(item.Value, Name, out flag));
            add.flag = flag;
            if (item.Expiration != null && item.Expiration.Type == ExpirationType.Absolute)
                add.absExpiration = DateTime.UtcNow.Add(item.Expiration.ExpireAfter).Ticks;
            else if (item.Expiration != null && item.Expiration.Type == ExpirationType.Sliding)
                add.sldExpiration = item.Expiration.ExpireAfter.Ticks;
            return new Command { type = type, addCommand = add };
        }

        private static Command KeyCommand(Command.Type type, string key)
        {
            if (key == null) throw new ArgumentNullException("key");
            return new Command { type = type, keyCommand = new KeyCommand { key = key } };
        }
    }
}

using Alachisoft.NCache.Caching.DataTypes.Collection;
using Alachisoft.NCache.Common.Transactions;

namespace Alachisoft.NCache.Caching.DataTypes
{
    /// <summary>
    /// Puts a data type entry's version, and a collection's counted size, back to the values they
    /// had when the transaction began.
    /// </summary>
    public class DataTypeRollbackOperartion : IRollbackOperation
    {
        private readonly DataTypeEntry _entry;
        private readonly int _version;
        private readonly int? _size;

        public DataTypeRollbackOperartion(DataTypeEntry entry, int version)
        {
            _entry = entry;
            _version = version;
        }

        public DataTypeRollbackOperartion(CollectionEntry entry, int size, int version)
            : this(entry, version)
        {
            _size = size;
        }

        public void Rollback()
        {
            _entry.SetVersion(_version);
            if (_size.HasValue)
                ((CollectionEntry)_entry).SetSize(_size.Value);
        }
    }
}

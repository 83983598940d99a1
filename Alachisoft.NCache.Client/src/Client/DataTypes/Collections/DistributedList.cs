/*
 * A list stored in the cache under a key, where each list call becomes one list command. The value
 * is serialized through the base's ToItem, placed in the matching sub-command by the private Send
 * helper, and the server's reply is read back. Enumeration pages through the base's chunked Items,
 * deserializing each item.
 */
using System.Collections;
using System.Collections.Generic;
using Alachisoft.NCache.Common.Protobuf;
using DataTypesCommand = Alachisoft.NCache.Common.Protobuf.DataTypes;

namespace Alachisoft.NCache.Client.DataTypes.Collections
{
    internal sealed class DistributedList<T> : DistributedDataType, IDistributedList<T>
    {
        internal DistributedList(Cache cache, string key) : base(cache, key, DataTypeManagementCommand.Type.List)
        {
        }

        public void Add(T item)
        {
            // The item is always appended at the tail.
            ListAddWithoutIndex add = new ListAddWithoutIndex { method = ListAddWithoutIndex.Method.INSERTATTAIL };
            add.data.Add(ToItem(item));
            Send(ListCommand.Type.LIST_ADD_WITHOUT_INDEX, list => list.listAddWithoutIndex = add);
        }

        public void Insert(int index, T item)
        {
            ListInsertWithIndex insert = new ListInsertWithIndex { index = index, value = ToItem(item), method = ListInsertWithIndex.Method.INSERT };
            Send(ListCommand.Type.LIST_INSERT_WITH_INDEX, list => list.listInsertWithIndex = insert);
        }

        public int IndexOf(T item)
        {
            ListSearch search = new ListSearch { item = ToItem(item) };
            // The position comes back as the reply's integer value, exactly as the server gives
            // it.
            return Send(ListCommand.Type.LIST_SEARCH, list => list.listSearch = search).intCollectionResponse.value;
        }

        public bool Remove(T item)
        {
            ListRemoveWithoutIndex remove = new ListRemoveWithoutIndex();
            remove.data.Add(ToItem(item));
            // The integer reply is taken as a count of removed entries, so the result is true when
            // it is above 0.
            return Send(ListCommand.Type.LIST_REMOVE_WITHOUT_INDEX, list => list.listRemoveWithoutIndex = remove).intCollectionResponse.value > 0;
        }

        public void RemoveAt(int index)
        {
            // Start and end are both the index, giving a one-element range.
            ListRemoveWithIndex remove = new ListRemoveWithIndex { start = index, end = index, method = ListRemoveWithIndex.Method.REMOVEAT };
            Send(ListCommand.Type.LIST_REMOVE_WITH_INDEX, list => list.listRemoveWithIndex = remove);
        }

        public IEnumerator<T> GetEnumerator()
        {
            foreach (CollectionItem item in Items())
                yield return FromItem<T>(item);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private DataTypeResponse Send(ListCommand.Type type, System.Action<ListCommand> fill)
        {
            DataTypesCommand command = NewCommand();
            command.listCommand = new ListCommand { type = type };
            // The caller's lambda sets the one sub-command field matching type on the new list
            // command.
            fill(command.listCommand);
            return Send(command);
        }
    }
}

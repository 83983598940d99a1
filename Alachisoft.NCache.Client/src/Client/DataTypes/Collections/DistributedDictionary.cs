/*
 * Presents a dictionary held in the cache as a typed client-side dictionary. Each operation builds
 * a dictionary command of one type, lets a lambda attach the matching sub-command, and passes it
 * to the other Send overload, then reads the result from the returned response. Keys travel as
 * their ToString text and values are converted with ToItem and FromItem. Enumeration reads every
 * stored item and turns each key text back into TKey.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Alachisoft.NCache.Common.Protobuf;
using DataTypesCommand = Alachisoft.NCache.Common.Protobuf.DataTypes;
using Alachisoft.NCache.Runtime.Exceptions;

namespace Alachisoft.NCache.Client.DataTypes.Collections
{
    /// <summary>The entries are kept under the keys' text; reading them back converts the text to <typeparamref name="TKey"/>.</summary>
    internal sealed class DistributedDictionary<TKey, TValue> : DistributedDataType, IDistributedDictionary<TKey, TValue>
    {
        internal DistributedDictionary(Cache cache, string key) : base(cache, key, DataTypeManagementCommand.Type.Dictionary)
        {
        }

        public TValue this[TKey key]
        {
            get
            {
                TValue value;
                // The indexer getter relies on TryGetValue, so a missing key raises
                // KeyNotFoundException rather than returning the default.
                if (!TryGetValue(key, out value))
                    throw new KeyNotFoundException("The key '" + key + "' is not in the dictionary '" + Key + "'.");
                return value;
            }
            // The setter sends the Insert operation type, while Add sends Add; both share Store.
            set { Store(key, value, DictionaryAdd.OperationType.Insert); }
        }

        public void Add(TKey key, TValue value)
        {
            Store(key, value, DictionaryAdd.OperationType.Add);
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            DictionaryGet get = new DictionaryGet();
            get.collection.Add(KeyText(key));
            DataTypeResponse response = Send(Common.Protobuf.DictionaryCommand.Type.DICTIONARY_GET, dictionary => dictionary.dictionaryGet = get);
            // A missing key shows up either as no values at all or as a first value that carries
            // no data, and both give false with the default value.
            if (response.values.Count == 0 || response.values[0].data.Count == 0)
            {
                value = default(TValue);
                return false;
            }
            value = FromItem<TValue>(response.values[0]);
            return true;
        }

        public bool Remove(TKey key)
        {
            DictionaryRemove remove = new DictionaryRemove { key = KeyText(key) };
            // Only a count above zero in the response counts as a removal.
            return Send(Common.Protobuf.DictionaryCommand.Type.DICTIONARY_REMOVE, dictionary => dictionary.dictionaryRemove = remove).intCollectionResponse.value > 0;
        }

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            foreach (CollectionItem item in Items())
                yield return new KeyValuePair<TKey, TValue>((TKey)Convert.ChangeType(item.key, typeof(TKey)), FromItem<TValue>(item));
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private void Store(TKey key, TValue value, DictionaryAdd.OperationType operationType)
        {
            DictionaryAdd add = new DictionaryAdd { operationType = operationType };
            add.keys.Add(KeyText(key));
            add.values.Add(ToItem(value));
            Send(Common.Protobuf.DictionaryCommand.Type.DICTIONARY_ADD, dictionary => dictionary.dictionaryAdd = add);
        }

        private static string KeyText(TKey key)
        {
            // A null key is rejected here, before any command is built or sent.
            if (key == null) throw new ArgumentNullException("key");
            return key.ToString();
        }

        private DataTypeResponse Send(Common.Protobuf.DictionaryCommand.Type type, Action<Common.Protobuf.DictionaryCommand> fill)
        {
            DataTypesCommand command = NewCommand();
            command.dictionaryCommand = new Common.Protobuf.DictionaryCommand { type = type };
            // The fill lambda sets only the sub-command that matches the type just assigned.
            fill(command.dictionaryCommand);
            return Send(command);
        }
    }
}

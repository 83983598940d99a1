/*
 * Collects the pending operations for one named data structure in order, and keeps a running total
 * of their sizes. InMemorySize is the name's size plus that total, so it needs no walk over the
 * list. Every add and remove runs under _syncRoot, which SyncRoot exposes so callers can hold the
 * same lock while reading the live Operations list. Operations are appended by the add methods and
 * taken off the front by RemoveRange, so the list is consumed first in, first out. A queue mark
 * can be tied to the newest operation.
 */
using Alachisoft.NCache.Common.DataStructures.Clustered;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Runtime.Serialization.IO;
using Alachisoft.NCache.Runtime.Serialization;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Alachisoft.NCache.DataPersistence.StorageLogicUnit.PersistenceQueueSync;
using Alachisoft.NCache.Common.Util;
using System.Threading;

namespace Alachisoft.NCache.DataPersistence.StorageUnit.Common
{
    internal class UpdateDSOperationCollection : ICompactSerializable, ISizable
    {
        /// <summary>
        /// Sum of Size over the operations held; each add and remove adjusts it by the sizes
        /// involved.
        /// </summary>
        private int _opsSize;

        private object _syncRoot = new object();


        public string DataStructureName { get; set; }
        public object SyncRoot => _syncRoot;
        /// <summary>
        /// Returns the live list, not a copy, so hold SyncRoot while enumerating it.
        /// </summary>
        public ClusteredList<DSPersistenceOperationBase> Operations { get => _operations; set => _operations = value; }
        public int Count
        {
            get
            {
                lock (_syncRoot)
                {
                    return _operations.Count;
                }
            }
        }
        public int Size => InMemorySize;
        public int InMemorySize { get => MemoryUtil.GetStringSize(DataStructureName) + _opsSize; }

        private ClusteredList<DSPersistenceOperationBase> _operations = new ClusteredList<DSPersistenceOperationBase>();

        public UpdateDSOperationCollection(string dataStructureName)
        {
            DataStructureName = dataStructureName;
        }

        public void AddOperation(DSPersistenceOperationBase operation)
        {
            lock (_syncRoot)
            {
                Interlocked.Add(ref _opsSize, operation.Size);
                _operations.Add(operation);
            }
        }

        /// <summary>
        /// Entries that are not DSPersistenceOperationBase, nulls included, are skipped. Sizes are
        /// summed locally and added to the total once, and a null collection changes nothing.
        /// </summary>
        public void AddRange(ICollection collection)
        {
            lock (_syncRoot)
            {
                int opsSize = 0;
                if (collection != null)
                {
                    foreach (var item in collection)
                    {
                        if (item is DSPersistenceOperationBase operation)
                        {
                            opsSize += operation.Size;
                            _operations.Add((DSPersistenceOperationBase)item);
                        }
                    }
                }

                Interlocked.Add(ref _opsSize, opsSize);
            }
        }

        public void RemoveOperation(DSPersistenceOperationBase operation)
        {
            lock (_syncRoot)
            {
                // Subtracts the operation's size and removes its first occurrence from the list.
                Interlocked.Exchange(ref _opsSize, _opsSize - operation.Size);
                _operations.Remove(operation);
            }
        }

        /// <summary>
        /// Removes up to itemsToRemove operations from the front and returns how many went. With
        /// five held, asking for 3 sums the sizes of the first three (nulls add nothing), removes
        /// them and returns 3. Asking for 7 clears the list, resets the total to 0 and returns 5.
        /// </summary>
        public int RemoveRange(int itemsToRemove)
        {
            int itemsRemoved = 0;

            lock (_syncRoot)
            {
                if (itemsToRemove >= _operations.Count)
                {
                    itemsRemoved = _operations.Count;
                    _operations.Clear();
                    Interlocked.Exchange(ref _opsSize, 0);
                }
                else
                {
                    itemsRemoved = itemsToRemove;
                    //collection may have null elements so let's see how many are removable while removing the range
                    int removedOpsSize = 0;

                    for (int i = 0; i < itemsToRemove; i++)
                    {
                        var op = _operations[i];
                        if (op != null)
                            removedOpsSize += op.Size;
                    }

                    _operations.RemoveRange(0, itemsToRemove);
                    Interlocked.Exchange(ref _opsSize, _opsSize - removedOpsSize);
                }

                return itemsRemoved;
            }

        }

        /// <summary>
        /// Ties the mark to the most recently added operation; with an empty list or a null last
        /// element no mark is set.
        /// </summary>
        public void AddQueueMark(PersistenceQueueMark queueMark)
        {
            lock (_syncRoot)
            {
                if (_operations.Count > 0)
                {
                    var operation = _operations.Last();
                    if (operation != null)
                        operation.AssociatedQueueMark = queueMark;
                }
            }
        }

        public void Deserialize(CompactReader reader)
        {
            DataStructureName = reader.ReadObject() as string;
            // Read in the order Serialize writes them.
            _operations = SerializationUtility.DeserializeClusteredList<DSPersistenceOperationBase>(reader);
        }

        public void Serialize(CompactWriter writer)
        {
            writer.WriteObject(DataStructureName);
            SerializationUtility.SerializeClusteredList(_operations, writer);
        }
    }
}

/*
 * Holds one queued entry: the cache key as Value, plus operation size, item version, source cache
 * id and redo count, all fixed at construction. Size and InMemorySize both report the
 * caller-supplied operation size, so anything measuring entries through ISizable sees that figure
 * rather than a measured size.
 */
using System;
using Alachisoft.NCache.Common;

namespace Alachisoft.NCache.Bridging.Queues
{
    class QueueObject : ISizable
    {
        object _value;
        int _operationSize;
        ulong _itemVersion;
        string _srcCacheUniqueID;
        int _redoCount;

        internal QueueObject(object value, int operationSize, ulong itemVersion, string srcCacheUniqueID, int redoCount)
        {
            _value = value;
            _operationSize = operationSize;
            _itemVersion = itemVersion;
            _srcCacheUniqueID = srcCacheUniqueID;
            _redoCount = redoCount;
        }

        public int Size
        {
            get { return _operationSize; }
        }

        public int InMemorySize
        {
            get { return this._operationSize; }
        }

        internal object Value { get { return _value; } }
        internal int OperationSize { get { return _operationSize; } }
        internal ulong ItemVersion { get { return _itemVersion; } }
        internal String SrcCacheUniqueID { get { return _srcCacheUniqueID; } }
        internal int RedoCount { get { return _redoCount; } }
    }
}

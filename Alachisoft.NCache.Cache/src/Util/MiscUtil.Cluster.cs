/*
 * Reads all of a cache's keys by walking its enumeration chunk by chunk under a time limit, and
 * copies key collections into an array or a string list. GetKeyset gathers every chunk into one
 * list before returning. Its enumerator therefore runs over that snapshot, not over the live
 * cache.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using Alachisoft.NCache.Caching;
using Alachisoft.NCache.Caching.Topologies;
using Alachisoft.NCache.Common.DataStructures;

namespace Alachisoft.NCache.Util
{
    public static partial class MiscUtil
    {
        /// <summary>The keys of the cache, read chunk by chunk; fails once reading them takes more than <paramref name="timeout"/> ms.</summary>
        public static IEnumerator GetKeyset(CacheBase cache, int timeout)
        {
            ArrayList keys = new ArrayList();
            // The clock is checked only between chunk requests, so one slow GetNextChunk can run
            // past the limit. A timeout of 0 still lets the first chunk be read; a negative one
            // throws at once.
            Stopwatch watch = Stopwatch.StartNew();
            OperationContext context = new OperationContext(OperationContextFieldName.OperationType, OperationContextOperationType.CacheOperation);
            EnumerationPointer pointer = new EnumerationPointer();
            while (true)
            {
                if (watch.ElapsedMilliseconds > timeout)
                    throw new Runtime.Exceptions.TimeoutException("The keys of cache '" + cache.Name + "' were not read within " + timeout + " ms.");
                EnumerationDataChunk chunk = cache.GetNextChunk(pointer, context);
                // A null chunk ends the walk with whatever keys were gathered so far.
                if (chunk == null) break;
                if (chunk.Data != null) keys.AddRange(chunk.Data);
                // Any of these three conditions ends the walk. Otherwise the chunk's pointer
                // carries the position into the next request.
                if (chunk.IsLastChunk || chunk.Pointer == null || chunk.Pointer.HasFinished) break;
                pointer = chunk.Pointer;
            }
            return keys.GetEnumerator();
        }

        public static object[] GetArrayFromCollection(ICollection keys)
        {
            object[] array = new object[keys.Count];
            // The array has exactly Count slots, filled in the collection's own enumeration order.
            keys.CopyTo(array, 0);
            return array;
        }

        public static List<string> GetListFromCollection(ICollection keys)
        {
            List<string> list = new List<string>(keys.Count);
            foreach (object key in keys)
                list.Add((string)key);
            return list;
        }
    }
}

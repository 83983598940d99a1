/*
 * Walks every key of a local cache in chunks, feeding the pointer returned with each chunk into
 * the next GetNextChunk call until a chunk reports itself last. It also checks that a key added
 * after the first chunk stays out of the walk.
 */
using System.Collections.Generic;
using Alachisoft.NCache.Common.DataStructures;
using Xunit;
using static Alachisoft.NCache.Tests.Cache.LocalCacheFixture;

namespace Alachisoft.NCache.Tests.Cache
{
    public class CacheEnumerationTests
    {
        [Fact]
        public void ChunkedEnumerationReturnsEveryKeyOnce()
        {
            Caching.Cache cache = Start("enumCache");
            try
            {
                for (int i = 0; i < 2500; i++)
                    Set(cache, "key" + i, "v");

                EnumerationPointer pointer = new EnumerationPointer();
                List<string> seen = new List<string>();
                int chunks = 0;
                bool last = false;
                while (!last)
                {
                    EnumerationDataChunk chunk = cache.GetNextChunk(pointer, Context());
                    seen.AddRange(chunk.Data);
                    pointer = chunk.Pointer;
                    last = chunk.IsLastChunk;
                    chunks++;
                    // Adding a key once the walk has begun checks that the walk covers only the
                    // keys that were present when it started.
                    if (chunks == 1)
                        Set(cache, "added-later", "v");
                }

                Assert.True(pointer.HasFinished);
                // The test expects 2500 keys to take exactly three chunks, with each key given
                // once and none repeated.
                Assert.Equal(3, chunks);
                Assert.Equal(2500, seen.Count);
                Assert.Equal(2500, new HashSet<string>(seen).Count);
                Assert.DoesNotContain("added-later", seen);
            }
            finally
            {
                cache.Stop();
            }
        }
    }
}

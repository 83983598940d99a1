/*
 * Turns objects into byte arrays and back with CompactBinaryFormatter, scoped to the cache context
 * given at construction. On reading, type names pass through an ActualToDistributedBinder, so
 * Lucene.Net type names resolve to their DistributedLucene.Net counterparts.
 */
using System.IO;
using Alachisoft.NCache.Common.Communication;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Module.Lucene.Helper;
using Alachisoft.NCache.Serialization.Formatters;

namespace Alachisoft.NCache.Module.Lucene.Formatter
{
    public class LuceneFormatter : IChannelFormatter
    {
        private string _cacheContext;
        ActualToDistributedBinder _actualToDistributedBinder;

        public LuceneFormatter(string cacheContext)
        {
            _cacheContext = cacheContext;
            _actualToDistributedBinder = new ActualToDistributedBinder();
        }

        public byte[] Serialize(object graph)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                CompactBinaryFormatter.Serialize(ms, graph, _cacheContext);
                return ms.ToArray();
            }
        }

        public object Deserialize(byte[] buffer)
        {
            using (MemoryStream ms = new MemoryStream(buffer))
            {
                // The same binder instance serves every call, so types it has already resolved are
                // found in its dictionary instead of being looked up again.
                return CompactBinaryFormatter.Deserialize(ms, _cacheContext, _actualToDistributedBinder);
            }
        }

        public object GetErrorResponse(System.Exception e)
        {
            // This formatter produces no error responses, and every call throws.
            throw new System.NotSupportedException();
        }
    }
}

using Alachisoft.NCache.Runtime.DatasourceProviders;

namespace Alachisoft.NCache.Caching.DatasourceProviders
{
    /// <summary>A change of one item to be written to the data source through the named provider.</summary>
    public class DSWriteOperation
    {
        private readonly CacheRuntimeContext _context;
        private readonly OperationContext _operationContext;

        public DSWriteOperation(CacheRuntimeContext context, object key, CacheEntry entry, OpCode opCode, string providerName, OperationContext operationContext)
        {
            _context = context;
            Key = key;
            Entry = entry;
            OpCode = opCode;
            ProviderName = providerName;
            _operationContext = operationContext;
        }

        public object Key { get; }

        public CacheEntry Entry { get; }

        public OpCode OpCode { get; }

        public string ProviderName { get; }

        /// <summary>Set when the write is the client cache's, to the cache behind it.</summary>
        public bool ClientCacheImplementations { get; set; }

        public OperationResult Write()
        {
            return _context.DsMgr.WriteThru((string)Key, Entry, OpCode, ProviderName, _operationContext);
        }
    }
}

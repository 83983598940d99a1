/*
 * Write-behind counts as enabled whenever a write-through provider is configured. One processor is
 * created on first access to the property and reused after that.
 */
namespace Alachisoft.NCache.Caching.DatasourceProviders
{
    public partial class DatasourceMgr
    {
        private WriteBehindAsyncProcessor _writeBehindProcessor;

        /// <summary>Changes are written behind through the write-through providers.</summary>
        public bool IsWriteBehindEnabled
        {
            get { return IsWriteThruEnabled; }
        }

        public WriteBehindAsyncProcessor _writeBehindAsyncProcess
        {
            get
            {
                // Locking the shared retry queue makes concurrent first calls create only one
                // processor.
                lock (_writeBehind)
                {
                    if (_writeBehindProcessor == null)
                        _writeBehindProcessor = new WriteBehindAsyncProcessor(this, _context);
                    return _writeBehindProcessor;
                }
            }
        }
    }
}

using System;

namespace Alachisoft.NCache.Lucene.Common.Server
{
    /// <summary>A call on a reader or searcher whose view of the index was released (after state transfer).</summary>
    [Serializable]
    public class ViewDisposedException : Exception
    {
        public ViewDisposedException(string message) : base(message) { }
    }
}

using System.Collections.Generic;

namespace Alachisoft.NCache.Common.DataStructures.Clustered
{
    /// <summary>
    /// List used for data structure contents and bulk operation payloads.
    /// </summary>
    public class ClusteredList<T> : List<T>
    {
        private List<T> _transactionStart;

        public ClusteredList()
        {
        }

        public ClusteredList(IEnumerable<T> collection) : base(collection)
        {
        }

        /// <summary>Remembers the items, so a rollback can put them back.</summary>
        public bool BeginTransaction()
        {
            _transactionStart = new List<T>(this);
            return true;
        }

        public void CommitTransaction()
        {
            _transactionStart = null;
        }

        public void RollbackTransaction()
        {
            if (_transactionStart == null)
                return;
            Clear();
            AddRange(_transactionStart);
            _transactionStart = null;
        }
    }
}

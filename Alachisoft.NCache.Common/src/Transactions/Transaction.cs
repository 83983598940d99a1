using System.Collections.Generic;

namespace Alachisoft.NCache.Common.Transactions
{
    /// <summary>
    /// Undoes a change made inside a transaction.
    /// </summary>
    public interface IRollbackOperation
    {
        void Rollback();
    }

    /// <summary>
    /// Collects the steps that undo the changes made since it began; a rollback runs them newest
    /// first.
    /// </summary>
    public class Transaction
    {
        private readonly List<IRollbackOperation> _rollbackOperations = new List<IRollbackOperation>();

        public void AddRollbackOperation(IRollbackOperation operation)
        {
            _rollbackOperations.Add(operation);
        }

        public void Rollback()
        {
            for (int i = _rollbackOperations.Count - 1; i >= 0; i--)
                _rollbackOperations[i].Rollback();
            _rollbackOperations.Clear();
        }
    }
}

using System;

namespace Alachisoft.NCache.Runtime.DatasourceProviders
{
    /// <summary>
    /// How a write to the data source went: its status, and whether the cache should take the
    /// provider's copy of the item.
    /// </summary>
    public class OperationResult
    {
        public enum Status
        {
            Success,
            Failure,
            FailureRetry,
            FailureDontRemove,
            RetryOperation,
            Enqueued
        }

        public OperationResult(WriteOperation operation, Status status)
        {
            Operation = operation;
            OperationStatus = status;
        }

        public OperationResult(WriteOperation operation, Status status, Exception exception) : this(operation, status)
        {
            Exception = exception;
        }

        public OperationResult(DataTypeWriteOperation operation, Status status)
        {
            DataTypeOperation = operation;
            OperationStatus = status;
        }

        public WriteOperation Operation { get; }

        public DataTypeWriteOperation DataTypeOperation { get; }

        public Status OperationStatus { get; set; }

        public bool UpdateInCache { get; set; }

        public string Error { get; set; }

        public Exception Exception { get; set; }
    }
}

using System;
using System.Collections;
using System.Collections.Generic;

namespace Alachisoft.NCache.Runtime.DatasourceProviders
{
    /// <summary>
    /// Writes what the cache adds, updates and removes to a data source.
    /// </summary>
    public interface IWriteThruProvider : IDisposable
    {
        void Init(IDictionary parameters, string cacheId);

        OperationResult WriteToDataSource(WriteOperation operation);

        ICollection<OperationResult> WriteToDataSource(ICollection<WriteOperation> operations);

        ICollection<OperationResult> WriteToDataSource(ICollection<DataTypeWriteOperation> dataTypeWriteOperations);
    }
}

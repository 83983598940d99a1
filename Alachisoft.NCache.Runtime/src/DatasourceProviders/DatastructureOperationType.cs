namespace Alachisoft.NCache.Runtime.DatasourceProviders
{
    /// <summary>
    /// What was done to a distributed data type that a write-through provider writes.
    /// </summary>
    public enum DatastructureOperationType
    {
        CreateDataType,
        AddToDataType,
        UpdateDataType,
        DeleteFromDataType,
        DeleteDataType
    }
}

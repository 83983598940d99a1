namespace Alachisoft.NCache.Common.Enum
{
    /// <summary>
    /// What a store's connection test does. Each step of a test across servers has a name per
    /// version: the first server writes its mark (REPLICATED_READABLE, INIT, TestStore_With_Present),
    /// the others read and compare it (REPLICATED_READ_WRITABLE, VALIDATE, TestStore_Without_Present),
    /// and the first server ends the test (CLOSE, RemoveStore).
    /// </summary>
    public enum PersistenceProviderTestConnection
    {
        NONE,
        None = NONE,
        REPLICATED_READABLE,
        INIT = REPLICATED_READABLE,
        TestStore_With_Present = REPLICATED_READABLE,
        REPLICATED_READ_WRITABLE,
        VALIDATE = REPLICATED_READ_WRITABLE,
        TestStore_Without_Present = REPLICATED_READ_WRITABLE,
        CLOSE,
        RemoveStore = CLOSE,
        NONREPLICATED,
        ReadWrite = NONREPLICATED,
        NoOperation,
        DontTestConnection = NoOperation,
        False = NoOperation
    }
}

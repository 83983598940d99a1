/*
 * Contract for a named migration job that can start and stop, and that reports its progress,
 * liveness and failure.
 */
using System;

namespace Alachisoft.NCache.PersistenceProviders.Management
{
    interface IDataMigrationJob
    {
        string Name { get; }
        System.Exception Exception { get; }
        int PercentCompleted { get; }
        bool IsDead();
        void Start();
        void Stop();
    }
}

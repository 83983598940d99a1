using System;

namespace Alachisoft.NCache.Common
{
    /// <summary>The caches' perfmon logger as the service drives it: its sets follow the caches that start and stop.</summary>
    public interface IPerfmonLogger : IDisposable
    {
        bool StartCollector(PlaLibrary.IDataCollectorSet set, string cacheid, int pid, bool inproc, string instanceName, bool containsReplica);

        bool StopCollector(string cacheId, bool inproc, string instance);

        void ManagementThreadTasks();

        void ManagerServiceRestart();

        void ManageHotApplicable();
    }
}

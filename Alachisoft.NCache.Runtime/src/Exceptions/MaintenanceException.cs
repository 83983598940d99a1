using System;

namespace Alachisoft.NCache.Runtime.Exceptions
{
    /// <summary>
    /// The operation can't be carried out while the cache is under maintenance, such as while
    /// its data moves between servers.
    /// </summary>
    public class MaintenanceException : OperationFailedException
    {
        public MaintenanceException(string message) : base(message)
        {
        }
    }
}

/*
 * Client-cache manager built on the local cache manager that reports finished background
 * operations: it scans the inherited running-task list, turns each finished operation into a
 * notification and removes it from that list.
 */
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Config.NewDom;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.Linq;

namespace Alachisoft.NCache.PremiseProvider
{
    public class ClientCacheManager : LocalCacheManager
    {
        public ClientCacheManager(string server, CacheServerConfig cacheServerConfig, NodeManager nodeManager, UICommunicator uiCommunicator, ILogger logger) : base(server, cacheServerConfig, nodeManager, uiCommunicator, logger)
        { }

        public override string CacheType => CacheTopologyType.ClientCache;

        public List<NotificationInfo> GetClientNotifications()
        {
            List<IAsyncOperation> toBeRemoved = new List<IAsyncOperation>();
            List<NotificationInfo> notifications = new List<NotificationInfo>();

            // Works on an array copy, so the list replaced below is not the one being enumerated.
            foreach (IAsyncOperation asyncOp in RunningTask.ToArray())
            {

                // A faulted task also reports IsCompleted as true; the operation's ToString text
                // becomes the message.
                if (asyncOp.Task.IsCompleted || asyncOp.Task.IsFaulted)
                {
                    notifications.Add(new NotificationInfo { Message = asyncOp.ToString() });
                    toBeRemoved.Add(asyncOp);
                }
            }

            // Reported operations are removed so later calls don't return them again.
            lock (RunningTask) RunningTask = RunningTask.Except(toBeRemoved).ToList();
            return notifications;
        }
    }
}

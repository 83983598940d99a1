/*
 * Declares a callback signature taking one ServerNode plus a list of ServerNode entries.
 */
using System.Collections.Generic;

using Alachisoft.NCache.Common.Monitoring;

namespace Alachisoft.NCMonitor.Components.Delegates
{
    public delegate void RunningServerStatsCollected(ServerNode node, List<ServerNode> serverStats);
}

/*
 * Groups one server's IP with its main-node and replica-node bucket lists.
 */
using System.Collections;

namespace Alachisoft.NCache.Automation.ToolsBase
{
    internal class ServerDistribution
    {
        internal string ServerIP { get; set; }

        internal ArrayList MainNodeBucket { get; set; }

        internal ArrayList ReplicaNodeBucket { get; set; }
    }
}

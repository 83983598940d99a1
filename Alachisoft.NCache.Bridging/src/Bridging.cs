using System.Collections;
using System.Runtime.CompilerServices;
using System.Timers;
using Alachisoft.NCache.Cache;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Serialization;
using Alachisoft.NCache.Runtime.CacheLoader;
using Alachisoft.NCache.Serialization.Formatters;
using Alachisoft.NCache.Bridging;
using Alachisoft.NCache.Bridging.Queues;
using Alachisoft.NCache.Common.Util;

using Alachisoft.NCache.Util;
using Alachisoft.NCache.Common.Threading;
using Alachisoft.NCache.Runtime.Serialization.IO;
using Alachisoft.NCache.Bridging.Statistics;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Common.Stats;
using Alachisoft.NCache.Common.Enum;

#if SERVER
using Alachisoft.NCache.Common.Monitoring;
#endif

namespace Alachisoft.NCache.Bridging
{
    internal delegate void SrcCacheConnected(ArrayList bridgeCoordinatorList, Hashtable bridgeSrcCacheInfo);


    public delegate void TargetCacheStopped();
    public delegate void StartStateTransferCallBack(string sourceCache);
}

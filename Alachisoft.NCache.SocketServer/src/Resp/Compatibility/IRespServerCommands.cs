/*
 * Declares the server-administration part of the command repertoire, each method tagged through
 * RespCommand with the Redis name or names routed to it. INFO, CONFIG, COMMAND, TIME, FLUSHDB and
 * FLUSHALL have no body, so every implementing class must supply them. The rest have default
 * bodies that throw the exception RespNotSupported.For builds, which carries the registry's reason
 * for that name or a generic one. An implementer can still answer one of those by declaring its
 * own method, because a default body applies only where the class provides none.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace Alachisoft.NCache.SocketServer.Resp.Compatibility
{
    internal interface IRespServerCommands
    {
        /// <summary>
        /// The sections arrive unparsed as RespArgs, and the answer is a RespReply rather than wire
        /// bytes.
        /// </summary>
        [RespCommand("INFO")] RespReply Info(RespArgs sections);
        [RespCommand("CONFIG")] RespReply Config(RespArgs args);
        [RespCommand("COMMAND")] RespReply Command(RespArgs args);
        [RespCommand("TIME")] RespReply Time();
        [RespCommand("FLUSHDB")] void FlushDatabase(bool asynchronous);
        [RespCommand("FLUSHALL")] void FlushAll(bool asynchronous);

        /// <summary>
        /// Every member from here down defaults to a refusal, and the string given to For is both
        /// the name in the error text and the key of the reason lookup.
        /// </summary>
        [RespCommand("DBSIZE")]
        long DatabaseSize() => throw RespNotSupported.For("DBSIZE");
        [RespCommand("SHUTDOWN")]
        void Shutdown(RespArgs args) => throw RespNotSupported.For("SHUTDOWN");
        [RespCommand("DEBUG")]
        RespReply Debug(RespArgs args) => throw RespNotSupported.For("DEBUG");
        [RespCommand("MONITOR")]
        void Monitor() => throw RespNotSupported.For("MONITOR");
        [RespCommand("SLOWLOG")]
        RespReply SlowLog(RespArgs args) => throw RespNotSupported.For("SLOWLOG");
        [RespCommand("SWAPDB")]
        void SwapDatabases(int first, int second) => throw RespNotSupported.For("SWAPDB");
        [RespCommand("LATENCY")]
        RespReply Latency(RespArgs args) => throw RespNotSupported.For("LATENCY");
        [RespCommand("MEMORY")]
        RespReply Memory(RespArgs args) => throw RespNotSupported.For("MEMORY");
        [RespCommand("LOLWUT")]
        RespReply Lolwut(RespArgs args) => throw RespNotSupported.For("LOLWUT");
        [RespCommand("SAVE")]
        void Save() => throw RespNotSupported.For("SAVE");
        [RespCommand("BGSAVE")]
        void BackgroundSave(bool scheduleOnly) => throw RespNotSupported.For("BGSAVE");
        [RespCommand("BGREWRITEAOF")]
        void BackgroundRewriteAppendOnlyFile() => throw RespNotSupported.For("BGREWRITEAOF");
        [RespCommand("LASTSAVE")]
        long LastSave() => throw RespNotSupported.For("LASTSAVE");
        /// <summary>
        /// REPLICAOF and SLAVEOF both route here, and the refusal names REPLICAOF whichever of the
        /// two the client sent.
        /// </summary>
        [RespCommand("REPLICAOF", "SLAVEOF")]
        void ReplicaOf(string host, int port) => throw RespNotSupported.For("REPLICAOF");
        [RespCommand("FAILOVER")]
        RespReply Failover(RespArgs args) => throw RespNotSupported.For("FAILOVER");
        [RespCommand("SYNC")]
        RespReply Sync() => throw RespNotSupported.For("SYNC");
        [RespCommand("PSYNC")]
        RespReply PartialSync(RespArgs args) => throw RespNotSupported.For("PSYNC");
        [RespCommand("WAIT")]
        long WaitForReplicas(int replicas, long timeoutMilliseconds) => throw RespNotSupported.For("WAIT");
        [RespCommand("ROLE")]
        RespReply Role() => throw RespNotSupported.For("ROLE");
        [RespCommand("WAITAOF")]
        RespReply WaitForAppendOnlyFile(RespArgs args) => throw RespNotSupported.For("WAITAOF");
        [RespCommand("REPLCONF")]
        RespReply ReplicationConfig(RespArgs args) => throw RespNotSupported.For("REPLCONF");
        [RespCommand("MODULE")]
        RespReply Module(RespArgs args) => throw RespNotSupported.For("MODULE");
    }
}

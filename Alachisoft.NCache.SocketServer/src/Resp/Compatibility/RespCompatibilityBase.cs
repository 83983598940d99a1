/*
 * Sets out the full list of RESP commands as overridable methods. Each method is either abstract,
 * so a concrete subclass must supply it, or virtual with a default that throws the exception built
 * by RespNotSupported.For with the command word. Methods with typed signatures receive arguments
 * already parsed into keys, byte arrays, counts, flags and expiry options. Methods that take
 * RespArgs receive the remaining arguments unparsed and must build their own RespReply. The class
 * holds no fields or state, so any shared state or required order between commands belongs to the
 * subclass.
 */
using System;
using System.Collections.Generic;
using Alachisoft.NCache.Cache;
using Alachisoft.NCache.SocketServer.Resp.Streams;

namespace Alachisoft.NCache.SocketServer.Resp.Compatibility
{
    /// <summary>
    /// Base class for RESP command handlers. Core connection, key, string, pub/sub and server commands
    /// are abstract; every other command throws <see cref="RespNotSupported"/> so the client sees an
    /// accurate error. Override individual commands to implement them.
    /// </summary>
    internal abstract class RespCompatibilityBase : IRespCompatibility
    {
        /// <summary>
        /// Abstract with no default, so every concrete subclass must decide how a string user name
        /// and raw password bytes are checked; the result is only a bool, and no reply is built
        /// here.
        /// </summary>
        public abstract bool Authenticate(string username, byte[] password);

        // ---- Connection ----
        public abstract RespReply Hello(RespArgs args);
        /// <summary>
        /// Ping returns a full RespReply while Echo returns bare bytes, so the Ping override
        /// chooses the reply shape itself and Echo's caller wraps the bytes.
        /// </summary>
        public abstract RespReply Ping(byte[] message);
        public abstract byte[] Echo(byte[] message);
        /// <summary>
        /// Quit, Reset and Select have no return value, so no reply for them is produced here; an
        /// override can only report a problem by throwing. Select receives the database index
        /// already parsed to int.
        /// </summary>
        public abstract void Quit();
        /// <summary>
        /// Defaults throw when the method is called rather than returning an error reply, so every
        /// call site for a virtual command must be ready to handle the exception from
        /// RespNotSupported.For.
        /// </summary>
        public virtual RespReply Asking(RespArgs args) { throw RespNotSupported.For("ASKING"); }
        public abstract void Reset();
        public abstract void Select(int database);
        /// <summary>
        /// Client is abstract but takes raw RespArgs, so reading the subcommand and its operands is
        /// entirely the override's job.
        /// </summary>
        public abstract RespReply Client(RespArgs args);
        public virtual RespReply ReadOnly(RespArgs args) { throw RespNotSupported.For("READONLY"); }
        public virtual RespReply ReadWrite(RespArgs args) { throw RespNotSupported.For("READWRITE"); }
        /// <summary>
        /// The string given to RespNotSupported.For is the RESP command word, not the method name,
        /// so WaitForAppendOnlyFile reports WAITAOF and ReplicationConfig reports REPLCONF.
        /// </summary>
        public virtual RespReply WaitForAppendOnlyFile(RespArgs args) { throw RespNotSupported.For("WAITAOF"); }
        public virtual RespReply ReplicationConfig(RespArgs args) { throw RespNotSupported.For("REPLCONF"); }
        public virtual RespReply Module(RespArgs args) { throw RespNotSupported.For("MODULE"); }

        // ---- Hash commands ----
        public virtual long HashSet(string key, IList<RespField> fields) { throw RespNotSupported.For("HSET"); }
        /// <summary>
        /// Hash methods take the key as a string but fields and values as byte arrays, so field
        /// names keep their exact bytes; an override that turns fields into strings must choose an
        /// encoding itself.
        /// </summary>
        public virtual byte[] HashGet(string key, byte[] field) { throw RespNotSupported.For("HGET"); }
        public virtual IList<byte[]> HashGetMany(string key, IList<byte[]> fields) { throw RespNotSupported.For("HMGET"); }
        public virtual long HashDelete(string key, IList<byte[]> fields) { throw RespNotSupported.For("HDEL"); }
        public virtual bool HashExists(string key, byte[] field) { throw RespNotSupported.For("HEXISTS"); }
        public virtual bool HashSetIfAbsent(string key, byte[] field, byte[] value) { throw RespNotSupported.For("HSETNX"); }
        public virtual long HashLength(string key) { throw RespNotSupported.For("HLEN"); }
        public virtual long HashFieldLength(string key, byte[] field) { throw RespNotSupported.For("HSTRLEN"); }
        public virtual IList<RespField> HashEntries(string key) { throw RespNotSupported.For("HGETALL"); }
        /// <summary>
        /// The delta arrives already parsed as a long; checking the stored value and handling
        /// overflow are left to the override, since the base only throws.
        /// </summary>
        public virtual long HashIncrementBy(string key, byte[] field, long delta) { throw RespNotSupported.For("HINCRBY"); }
        public virtual double HashIncrementByFloat(string key, byte[] field, double delta) { throw RespNotSupported.For("HINCRBYFLOAT"); }
        /// <summary>
        /// HashGetDelete takes only RespArgs, unlike its neighbours, so the key itself is inside
        /// args and the override must extract it.
        /// </summary>
        public virtual RespReply HashGetDelete(RespArgs args) { throw RespNotSupported.For("HGETDEL"); }
        public virtual RespReply HashRandomField(string key, RespArgs args) { throw RespNotSupported.For("HRANDFIELD"); }
        public virtual RespReply HashScan(string key, RespArgs args) { throw RespNotSupported.For("HSCAN"); }
        /// <summary>
        /// Cluster is declared among the hash methods but has no tie to them; overriding it enables
        /// no hash command, and overriding hash commands does not enable it.
        /// </summary>
        public virtual RespReply Cluster(RespArgs args) { throw RespNotSupported.For("CLUSTER"); }
        /// <summary>
        /// HashExpire, HashTimeToLive, HashExpireTime and HashPersist each throw on their own, so
        /// overriding one leaves the others reporting their own command words.
        /// </summary>
        public virtual IList<long> HashExpire(string key, RespExpiry expiry, RespExpiryCondition condition, IList<byte[]> fields) { throw RespNotSupported.For("HEXPIRE"); }
        public virtual IList<long> HashTimeToLive(string key, IList<byte[]> fields) { throw RespNotSupported.For("HTTL"); }
        public virtual IList<long> HashExpireTime(string key, IList<byte[]> fields) { throw RespNotSupported.For("HEXPIRETIME"); }
        public virtual IList<long> HashPersist(string key, IList<byte[]> fields) { throw RespNotSupported.For("HPERSIST"); }
        /// <summary>
        /// The expiry and the persist flag arrive together, and nothing here rejects both being
        /// set, so the override must decide how that combination behaves.
        /// </summary>
        public virtual IList<byte[]> HashGetEx(string key, IList<byte[]> fields, RespExpiry expiry, bool persist) { throw RespNotSupported.For("HGETEX"); }
        /// <summary>
        /// HashSetEx returns a bool, while HashSet returns a long count, so the two cannot share
        /// one result path without conversion.
        /// </summary>
        public virtual bool HashSetEx(string key, IList<RespField> fields, RespExpiry expiry, RespWriteCondition condition) { throw RespNotSupported.For("HSETEX"); }

        // ---- HyperLogLog ----
        public virtual bool HyperLogLogAdd(string key, IList<byte[]> elements) { throw RespNotSupported.For("PFADD"); }
        /// <summary>
        /// Keys arrive as strings while HyperLogLogAdd takes its elements as byte arrays.
        /// </summary>
        public virtual long HyperLogLogCount(IList<string> keys) { throw RespNotSupported.For("PFCOUNT"); }
        public virtual void HyperLogLogMerge(string destination, IList<string> sources) { throw RespNotSupported.For("PFMERGE"); }
        public virtual RespReply HyperLogLogDebug(RespArgs args) { throw RespNotSupported.For("PFDEBUG"); }
        /// <summary>
        /// Takes no arguments at all, so an override has nothing to parse.
        /// </summary>
        public virtual RespReply HyperLogLogSelfTest() { throw RespNotSupported.For("PFSELFTEST"); }

        // ---- Keys ----
        public abstract long Delete(IList<string> keys);
        /// <summary>
        /// Delete, Unlink, Exists and Touch are declared separately and all abstract, so a subclass
        /// must implement each one even where two behave alike.
        /// </summary>
        public abstract long Unlink(IList<string> keys);
        public abstract long Exists(IList<string> keys);
        /// <summary>
        /// Returns a RespKeyType value rather than a type name string, so mapping to the reply text
        /// happens outside this method.
        /// </summary>
        public abstract RespKeyType KeyType(string key);
        public abstract long Touch(IList<string> keys);
        /// <summary>
        /// Abstract and typed: the expiry and its condition are parsed before the call, and the
        /// bool result is the only outcome reported.
        /// </summary>
        public abstract bool Expire(string key, RespExpiry expiry, RespExpiryCondition condition);
        /// <summary>
        /// Both time queries return a single long; no seconds-based variants are declared in this
        /// class.
        /// </summary>
        public abstract long TimeToLiveMilliseconds(string key);
        public abstract long ExpireTimeMilliseconds(string key);
        public abstract bool Persist(string key);
        public abstract string RandomKey();
        /// <summary>
        /// Rename returns nothing, while RenameIfAbsent returns a bool, so a refused rename is
        /// reported differently by the two.
        /// </summary>
        public abstract void Rename(string key, string newKey);
        public abstract bool RenameIfAbsent(string key, string newKey);
        public abstract bool Copy(string source, string destination, bool replace);
        /// <summary>
        /// Whatever bytes Dump produces are what Restore receives as serialized, so a subclass must
        /// keep its two overrides in agreement on that format.
        /// </summary>
        public abstract byte[] Dump(string key);
        public abstract void Restore(string key, RespExpiry expiry, byte[] serialized, bool replace);
        /// <summary>
        /// RestoreAsking is virtual and throws by default even though Restore is abstract, so
        /// implementing Restore does not enable it.
        /// </summary>
        public virtual RespReply RestoreAsking(RespArgs args) { throw RespNotSupported.For("RESTORE-ASKING"); }
        /// <summary>
        /// One method serves both the writable and the read-only form through readOnly, but the
        /// default always reports SORT whichever flag is passed.
        /// </summary>
        public virtual RespReply Sort(string key, RespArgs args, bool readOnly) { throw RespNotSupported.For("SORT"); }
        public virtual RespReply Scan(RespArgs args) { throw RespNotSupported.For("SCAN"); }
        /// <summary>
        /// The pattern arrives as raw bytes while the keys come back as strings.
        /// </summary>
        public virtual IList<string> Keys(byte[] pattern) { throw RespNotSupported.For("KEYS"); }
        public virtual bool MoveToDatabase(string key, int database) { throw RespNotSupported.For("MOVE"); }
        public virtual RespReply Migrate(RespArgs args) { throw RespNotSupported.For("MIGRATE"); }
        /// <summary>
        /// ObjectIntrospection and LongestCommonSubsequence are abstract, so every subclass must
        /// supply them even though they sit among optional key commands.
        /// </summary>
        public abstract RespReply ObjectIntrospection(RespArgs args);
        public abstract RespReply LongestCommonSubsequence(string first, string second, RespArgs args);

        // ---- List commands ----
        public virtual long ListPush(string key, RespListEnd end, IList<byte[]> values, bool onlyIfExists) { throw RespNotSupported.For("LPUSH"); }
        /// <summary>
        /// ListPop always reports LPOP, and ListPush above always reports LPUSH, whatever end is
        /// passed, so a right-hand request to a subclass that does not override them gets the
        /// left-hand command word.
        /// </summary>
        public virtual IList<byte[]> ListPop(string key, RespListEnd end, int count) { throw RespNotSupported.For("LPOP"); }
        public virtual long ListLength(string key) { throw RespNotSupported.For("LLEN"); }
        /// <summary>
        /// The index arrives as a long with no range check here; how negative or out-of-range
        /// indexes behave is set by the override.
        /// </summary>
        public virtual byte[] ListIndex(string key, long index) { throw RespNotSupported.For("LINDEX"); }
        public virtual void ListSet(string key, long index, byte[] value) { throw RespNotSupported.For("LSET"); }
        /// <summary>
        /// Start and stop are passed through as longs unchanged; the override decides how negative
        /// or reversed bounds are treated.
        /// </summary>
        public virtual IList<byte[]> ListRange(string key, long start, long stop) { throw RespNotSupported.For("LRANGE"); }
        public virtual long ListRemove(string key, long count, byte[] value) { throw RespNotSupported.For("LREM"); }
        public virtual RespReply ListPosition(string key, byte[] value, RespArgs args) { throw RespNotSupported.For("LPOS"); }
        public virtual long ListInsert(string key, bool before, byte[] pivot, byte[] value) { throw RespNotSupported.For("LINSERT"); }
        public virtual void ListTrim(string key, long start, long stop) { throw RespNotSupported.For("LTRIM"); }
        /// <summary>
        /// The timeout is passed as a double in seconds, but the default throws at once without
        /// waiting, so any blocking belongs to the override.
        /// </summary>
        public virtual RespReply ListBlockingPop(IList<string> keys, RespListEnd end, double timeoutSeconds) { throw RespNotSupported.For("BLPOP"); }
        public virtual byte[] ListBlockingMove(string source, string destination, RespListEnd from, RespListEnd to, double timeoutSeconds) { throw RespNotSupported.For("BLMOVE"); }
        public virtual RespReply ListBlockingPopMany(RespArgs args) { throw RespNotSupported.For("BLMPOP"); }
        /// <summary>
        /// ListMove reports RPOPLPUSH for any from and to values it receives.
        /// </summary>
        public virtual byte[] ListMove(string source, string destination, RespListEnd from, RespListEnd to) { throw RespNotSupported.For("RPOPLPUSH"); }
        public virtual RespReply ListPopMany(RespArgs args) { throw RespNotSupported.For("LMPOP"); }

        // ---- Pub/Sub ----
        public abstract long Publish(string channel, byte[] message, bool shard);
        /// <summary>
        /// The pattern and shard flags let one Subscribe/Unsubscribe pair cover the plain, pattern
        /// and shard forms; channels here are byte arrays, while Publish takes its channel as a
        /// string.
        /// </summary>
        public abstract RespReply Subscribe(IList<byte[]> channels, bool pattern, bool shard);
        public abstract RespReply Unsubscribe(IList<byte[]> channels, bool pattern, bool shard);
        /// <summary>
        /// Abstract with raw args, so every subclass must parse the introspection subcommand
        /// itself.
        /// </summary>
        public abstract RespReply PubSubIntrospection(RespArgs args);

        // ---- Scripting ----
        public virtual RespReply Eval(byte[] script, IList<string> keys, IList<byte[]> arguments, bool readOnly) { throw RespNotSupported.For("EVAL"); }
        /// <summary>
        /// EvalSha takes the script digest as a string, while Eval takes the script body as bytes;
        /// both carry readOnly, and the default reports the same word for either value.
        /// </summary>
        public virtual RespReply EvalSha(string sha1, IList<string> keys, IList<byte[]> arguments, bool readOnly) { throw RespNotSupported.For("EVALSHA"); }
        public virtual RespReply Script(RespArgs args) { throw RespNotSupported.For("SCRIPT"); }
        public virtual RespReply Function(RespArgs args) { throw RespNotSupported.For("FUNCTION"); }
        public virtual RespReply FunctionCall(string name, IList<string> keys, IList<byte[]> arguments, bool readOnly) { throw RespNotSupported.For("FCALL"); }

        // ---- Server / configuration ----
        public abstract RespReply Info(RespArgs sections);
        /// <summary>
        /// Info, Config and Command are abstract and take raw args, so every subclass parses their
        /// subcommands and sections.
        /// </summary>
        public abstract RespReply Config(RespArgs args);
        public abstract RespReply Command(RespArgs args);
        /// <summary>
        /// DatabaseSize is virtual and throws by default even though the flush methods below are
        /// abstract.
        /// </summary>
        public virtual long DatabaseSize() { throw RespNotSupported.For("DBSIZE"); }
        /// <summary>
        /// Both flush methods receive the asynchronous flag and return nothing; the override
        /// decides what that flag changes.
        /// </summary>
        public abstract void FlushDatabase(bool asynchronous);
        public abstract void FlushAll(bool asynchronous);
        public virtual void Shutdown(RespArgs args) { throw RespNotSupported.For("SHUTDOWN"); }
        public abstract RespReply Time();
        public virtual RespReply Debug(RespArgs args) { throw RespNotSupported.For("DEBUG"); }
        /// <summary>
        /// Monitor returns nothing, so no reply is produced by this method.
        /// </summary>
        public virtual void Monitor() { throw RespNotSupported.For("MONITOR"); }
        public virtual RespReply SlowLog(RespArgs args) { throw RespNotSupported.For("SLOWLOG"); }
        public virtual void SwapDatabases(int first, int second) { throw RespNotSupported.For("SWAPDB"); }
        public virtual RespReply Latency(RespArgs args) { throw RespNotSupported.For("LATENCY"); }
        public virtual RespReply Memory(RespArgs args) { throw RespNotSupported.For("MEMORY"); }
        public virtual RespReply Lolwut(RespArgs args) { throw RespNotSupported.For("LOLWUT"); }
        public virtual void Save() { throw RespNotSupported.For("SAVE"); }
        /// <summary>
        /// BackgroundSave reports BGSAVE whether or not scheduleOnly is set.
        /// </summary>
        public virtual void BackgroundSave(bool scheduleOnly) { throw RespNotSupported.For("BGSAVE"); }
        public virtual void BackgroundRewriteAppendOnlyFile() { throw RespNotSupported.For("BGREWRITEAOF"); }
        public virtual long LastSave() { throw RespNotSupported.For("LASTSAVE"); }
        /// <summary>
        /// The host arrives as a string and the port already parsed to int.
        /// </summary>
        public virtual void ReplicaOf(string host, int port) { throw RespNotSupported.For("REPLICAOF"); }
        public virtual RespReply Failover(RespArgs args) { throw RespNotSupported.For("FAILOVER"); }
        public virtual RespReply Sync() { throw RespNotSupported.For("SYNC"); }
        public virtual RespReply PartialSync(RespArgs args) { throw RespNotSupported.For("PSYNC"); }
        public virtual long WaitForReplicas(int replicas, long timeoutMilliseconds) { throw RespNotSupported.For("WAIT"); }
        public virtual RespReply Role() { throw RespNotSupported.For("ROLE"); }

        // ---- Set commands ----
        public virtual long SetAdd(string key, IList<byte[]> members) { throw RespNotSupported.For("SADD"); }
        /// <summary>
        /// Members are byte arrays throughout the set methods, so equality in an override must
        /// compare bytes, not decoded text.
        /// </summary>
        public virtual long SetRemove(string key, IList<byte[]> members) { throw RespNotSupported.For("SREM"); }
        public virtual bool SetContains(string key, byte[] member) { throw RespNotSupported.For("SISMEMBER"); }
        public virtual long SetCardinality(string key) { throw RespNotSupported.For("SCARD"); }
        public virtual IList<byte[]> SetMembers(string key) { throw RespNotSupported.For("SMEMBERS"); }
        /// <summary>
        /// The count arrives as an int with no sign check here; what zero or negative counts mean
        /// is left to the override.
        /// </summary>
        public virtual IList<byte[]> SetPop(string key, int count) { throw RespNotSupported.For("SPOP"); }
        public virtual IList<byte[]> SetRandomMembers(string key, int count) { throw RespNotSupported.For("SRANDMEMBER"); }
        /// <summary>
        /// The operation is passed as a string, yet the defaults always report SUNION and
        /// SUNIONSTORE, whichever operation was requested.
        /// </summary>
        public virtual IList<byte[]> SetCombine(string operation, IList<string> keys) { throw RespNotSupported.For("SUNION"); }
        public virtual long SetCombineAndStore(string operation, string destination, IList<string> keys) { throw RespNotSupported.For("SUNIONSTORE"); }
        public virtual long SetIntersectionCardinality(IList<string> keys, long limit) { throw RespNotSupported.For("SINTERCARD"); }
        /// <summary>
        /// Returns one bool per entry as a list, while SetContains returns a single bool.
        /// </summary>
        public virtual IList<bool> SetContainsMany(string key, IList<byte[]> members) { throw RespNotSupported.For("SMISMEMBER"); }
        public virtual bool SetMove(string source, string destination, byte[] member) { throw RespNotSupported.For("SMOVE"); }
        public virtual RespReply SetScan(string key, RespArgs args) { throw RespNotSupported.For("SSCAN"); }

        // ---- Sorted set commands ----
        public virtual long SortedSetAdd(string key, IList<RespScoredMember> members, RespArgs options) { throw RespNotSupported.For("ZADD"); }
        public virtual double SortedSetIncrementBy(string key, byte[] member, double delta) { throw RespNotSupported.For("ZINCRBY"); }
        public virtual long SortedSetRemove(string key, IList<byte[]> members) { throw RespNotSupported.For("ZREM"); }
        /// <summary>
        /// The nullable return types on SortedSetScore, SortedSetScores and SortedSetRank let an
        /// override report a missing value as null instead of throwing.
        /// </summary>
        public virtual double? SortedSetScore(string key, byte[] member) { throw RespNotSupported.For("ZSCORE"); }
        public virtual IList<double?> SortedSetScores(string key, IList<byte[]> members) { throw RespNotSupported.For("ZMSCORE"); }
        public virtual long? SortedSetRank(string key, byte[] member, bool reverse) { throw RespNotSupported.For("ZRANK"); }
        public virtual RespReply SortedSetRange(string key, RespArgs args) { throw RespNotSupported.For("ZRANGE"); }
        public virtual long SortedSetRangeAndStore(string destination, string key, RespArgs args) { throw RespNotSupported.For("ZRANGESTORE"); }
        /// <summary>
        /// All range forms go through this one method with the range inside args, but the default
        /// always reports ZREMRANGEBYRANK.
        /// </summary>
        public virtual long SortedSetRemoveRange(string key, RespArgs args) { throw RespNotSupported.For("ZREMRANGEBYRANK"); }
        public virtual long SortedSetCardinality(string key) { throw RespNotSupported.For("ZCARD"); }
        public virtual long SortedSetCount(string key, RespArgs range) { throw RespNotSupported.For("ZCOUNT"); }
        /// <summary>
        /// The highest flag picks the end, but the defaults always report ZPOPMIN and BZPOPMIN
        /// regardless of its value.
        /// </summary>
        public virtual IList<RespScoredMember> SortedSetPop(string key, bool highest, int count) { throw RespNotSupported.For("ZPOPMIN"); }
        public virtual RespReply SortedSetBlockingPop(IList<string> keys, bool highest, double timeoutSeconds) { throw RespNotSupported.For("BZPOPMIN"); }
        public virtual RespReply SortedSetRandomMember(string key, RespArgs args) { throw RespNotSupported.For("ZRANDMEMBER"); }
        public virtual RespReply SortedSetScan(string key, RespArgs args) { throw RespNotSupported.For("ZSCAN"); }
        /// <summary>
        /// The operation string selects the combination, but the defaults report ZUNION and
        /// ZUNIONSTORE for any operation.
        /// </summary>
        public virtual RespReply SortedSetCombine(string operation, RespArgs args) { throw RespNotSupported.For("ZUNION"); }
        public virtual long SortedSetCombineAndStore(string operation, string destination, RespArgs args) { throw RespNotSupported.For("ZUNIONSTORE"); }
        public virtual long SortedSetIntersectionCardinality(RespArgs args) { throw RespNotSupported.For("ZINTERCARD"); }
        public virtual RespReply SortedSetPopMany(RespArgs args) { throw RespNotSupported.For("ZMPOP"); }
        public virtual RespReply SortedSetBlockingPopMany(RespArgs args) { throw RespNotSupported.For("BZMPOP"); }

        // ---- Stream commands ----
        public virtual RespStreamId StreamAdd(string key, RespStreamId? id, IList<RespField> fields, RespArgs options) { throw RespNotSupported.For("XADD"); }
        /// <summary>
        /// Stream ids travel as RespStreamId values rather than raw bytes; StreamAdd above takes a
        /// nullable id, so an override can treat a null id as a separate case.
        /// </summary>
        public virtual long StreamLength(string key) { throw RespNotSupported.For("XLEN"); }
        /// <summary>
        /// The reverse flag selects the direction, but the default always reports XRANGE.
        /// </summary>
        public virtual IList<RespStreamEntryView> StreamRange(string key, RespArgs args, bool reverse) { throw RespNotSupported.For("XRANGE"); }
        public virtual long StreamDelete(string key, IList<RespStreamId> ids) { throw RespNotSupported.For("XDEL"); }
        public virtual long StreamTrim(string key, RespArgs args) { throw RespNotSupported.For("XTRIM"); }
        /// <summary>
        /// StreamRead and StreamReadGroup both return lists of RespStreamSlice and throw on their
        /// own, so overriding one does not enable the other.
        /// </summary>
        public virtual IList<RespStreamSlice> StreamRead(RespArgs args) { throw RespNotSupported.For("XREAD"); }
        public virtual RespReply StreamGroup(RespArgs args) { throw RespNotSupported.For("XGROUP"); }
        public virtual IList<RespStreamSlice> StreamReadGroup(RespArgs args) { throw RespNotSupported.For("XREADGROUP"); }
        public virtual long StreamAcknowledge(string key, string group, IList<RespStreamId> ids) { throw RespNotSupported.For("XACK"); }
        public virtual RespReply StreamInfo(RespArgs args) { throw RespNotSupported.For("XINFO"); }
        public virtual RespReply StreamPending(RespArgs args) { throw RespNotSupported.For("XPENDING"); }
        public virtual RespReply StreamClaim(RespArgs args) { throw RespNotSupported.For("XCLAIM"); }
        public virtual RespReply StreamAutoClaim(RespArgs args) { throw RespNotSupported.For("XAUTOCLAIM"); }
        public virtual void StreamSetId(string key, RespStreamId id, RespArgs args) { throw RespNotSupported.For("XSETID"); }

        // ---- Strings and bitmaps ----
        public abstract byte[] Get(string key);
        /// <summary>
        /// Expiry, write condition and returnPrevious all arrive in one call, so a single override
        /// handles every SET option combination and reports through RespSetOutcome.
        /// </summary>
        public abstract RespSetOutcome Set(string key, byte[] value, RespExpiry expiry, RespWriteCondition condition, bool returnPrevious);
        public abstract byte[] GetSet(string key, byte[] value);
        public abstract byte[] GetDelete(string key);
        /// <summary>
        /// The expiry and the persist flag arrive together, and nothing here rejects both being
        /// set; the override decides that case.
        /// </summary>
        public abstract byte[] GetWithExpiry(string key, RespExpiry expiry, bool persist);
        public abstract IList<byte[]> GetMany(IList<string> keys);
        /// <summary>
        /// SetMany returns nothing, while SetManyIfAllAbsent below returns a bool, so the two
        /// report outcomes differently.
        /// </summary>
        public abstract void SetMany(IList<KeyValuePair<string, byte[]>> pairs);
        public abstract long Append(string key, byte[] value);
        public abstract long StringLength(string key);
        /// <summary>
        /// GetRange bounds and the SetRange offset arrive as longs with no range check here;
        /// negative or oversized values are the override's concern.
        /// </summary>
        public abstract byte[] GetRange(string key, long start, long end);
        public abstract long SetRange(string key, long offset, byte[] value);
        /// <summary>
        /// The delta is already a long; overflow of the stored value is handled, if at all, by the
        /// override.
        /// </summary>
        public abstract long IncrementBy(string key, long delta);
        public abstract bool SetManyIfAllAbsent(IList<KeyValuePair<string, byte[]>> pairs);
        public abstract double IncrementByFloat(string key, double delta);
        /// <summary>
        /// The bitmap methods stay virtual while the string methods above are abstract, so a
        /// subclass can offer strings without bitmaps.
        /// </summary>
        public virtual long SetBit(string key, long offset, bool value) { throw RespNotSupported.For("SETBIT"); }
        public virtual bool GetBit(string key, long offset) { throw RespNotSupported.For("GETBIT"); }
        public virtual long BitCount(string key, RespArgs range) { throw RespNotSupported.For("BITCOUNT"); }
        public virtual long BitPosition(string key, bool value, RespArgs range) { throw RespNotSupported.For("BITPOS"); }
        /// <summary>
        /// BitOperation reports BITOP for any operation string it receives.
        /// </summary>
        public virtual long BitOperation(string operation, string destination, IList<string> sources) { throw RespNotSupported.For("BITOP"); }
        /// <summary>
        /// One method serves both forms through readOnly; the default reports BITFIELD either way.
        /// </summary>
        public virtual RespReply BitField(string key, RespArgs operations, bool readOnly) { throw RespNotSupported.For("BITFIELD"); }
        /// <summary>
        /// Acl is declared among the string methods but has no tie to them.
        /// </summary>
        public virtual RespReply Acl(RespArgs args) { throw RespNotSupported.For("ACL"); }

        // ---- Transactions ----
        public virtual void Multi() { throw RespNotSupported.For("MULTI"); }
        /// <summary>
        /// Each transaction method throws on its own, so overriding Multi alone still leaves Exec,
        /// Discard, Watch and Unwatch throwing.
        /// </summary>
        public virtual RespReply Exec() { throw RespNotSupported.For("EXEC"); }
        public virtual void Discard() { throw RespNotSupported.For("DISCARD"); }
        public virtual void Watch(IList<string> keys) { throw RespNotSupported.For("WATCH"); }
        public virtual void Unwatch() { throw RespNotSupported.For("UNWATCH"); }

        // ---- Geospatial ----
        public virtual long GeoAdd(string key, RespArgs args) { throw RespNotSupported.For("GEOADD"); }
        public virtual RespReply GeoPosition(string key, IList<byte[]> members) { throw RespNotSupported.For("GEOPOS"); }
        /// <summary>
        /// The result is a nullable double and the unit arrives as an unchecked string, so
        /// validating the unit falls to the override.
        /// </summary>
        public virtual double? GeoDistance(string key, byte[] first, byte[] second, string unit) { throw RespNotSupported.For("GEODIST"); }
        public virtual IList<byte[]> GeoHash(string key, IList<byte[]> members) { throw RespNotSupported.For("GEOHASH"); }
        public virtual RespReply GeoSearch(string key, RespArgs args) { throw RespNotSupported.For("GEOSEARCH"); }
        public virtual long GeoSearchAndStore(string destination, string key, RespArgs args) { throw RespNotSupported.For("GEOSEARCHSTORE"); }
        /// <summary>
        /// GeoRadius and GeoRadiusByMember take readOnly, yet each default reports one command word
        /// whichever flag is set.
        /// </summary>
        public virtual RespReply GeoRadius(string key, RespArgs args, bool readOnly) { throw RespNotSupported.For("GEORADIUS"); }
        public virtual RespReply GeoRadiusByMember(string key, RespArgs args, bool readOnly) { throw RespNotSupported.For("GEORADIUSBYMEMBER"); }
    }
}

/*
 * Declares the hash-command surface of the RESP compatibility layer, binding one or more command
 * words to each method through RespCommand, so HSET and HMSET, or HGETALL, HKEYS and HVALS, share
 * one method. Every member except HashGetDelete has no body and must be supplied by an
 * implementing type. HashGetDelete has a default body that throws the result of
 * RespNotSupported.For("HGETDEL"), so an implementer may omit it.
 */
using System.Collections.Generic;

namespace Alachisoft.NCache.SocketServer.Resp.Compatibility
{
    /// <summary>
    /// OSS compatibility commands deliberately deferred from the first
    /// RESP implementation.  Forward declarations are side-effect free and let
    /// routes be added one feature file at a time without changing dispatch.
    /// </summary>
    internal interface IRespHashCommands
    {
        [RespCommand("HSET", "HMSET")] long HashSet(string key, IList<RespField> fields);
        [RespCommand("HGET")] byte[] HashGet(string key, byte[] field);
        [RespCommand("HMGET")] IList<byte[]> HashGetMany(string key, IList<byte[]> fields);
        [RespCommand("HDEL")] long HashDelete(string key, IList<byte[]> fields);
        [RespCommand("HEXISTS")] bool HashExists(string key, byte[] field);
        [RespCommand("HSETNX")] bool HashSetIfAbsent(string key, byte[] field, byte[] value);
        [RespCommand("HLEN")] long HashLength(string key);
        [RespCommand("HSTRLEN")] long HashFieldLength(string key, byte[] field);
        /// <summary>
        /// All three commands map here, and the only argument is the key, so the signature does not
        /// say which of them was received.
        /// </summary>
        [RespCommand("HGETALL", "HKEYS", "HVALS")] IList<RespField> HashEntries(string key);
        [RespCommand("HINCRBY")] long HashIncrementBy(string key, byte[] field, long delta);
        [RespCommand("HINCRBYFLOAT")] double HashIncrementByFloat(string key, byte[] field, double delta);
        [RespCommand("HRANDFIELD")] RespReply HashRandomField(string key, RespArgs args);
        [RespCommand("HSCAN")] RespReply HashScan(string key, RespArgs args);
        /// <summary>
        /// The four expiry commands share one method, so whatever tells them apart can only arrive
        /// through the expiry and condition arguments.
        /// </summary>
        [RespCommand("HEXPIRE", "HPEXPIRE", "HEXPIREAT", "HPEXPIREAT")] IList<long> HashExpire(string key, RespExpiry expiry, RespExpiryCondition condition, IList<byte[]> fields);
        [RespCommand("HTTL", "HPTTL")] IList<long> HashTimeToLive(string key, IList<byte[]> fields);
        [RespCommand("HEXPIRETIME", "HPEXPIRETIME")] IList<long> HashExpireTime(string key, IList<byte[]> fields);
        [RespCommand("HPERSIST")] IList<long> HashPersist(string key, IList<byte[]> fields);
        [RespCommand("HGETEX")] IList<byte[]> HashGetEx(string key, IList<byte[]> fields, RespExpiry expiry, bool persist);
        [RespCommand("HSETEX")] bool HashSetEx(string key, IList<RespField> fields, RespExpiry expiry, RespWriteCondition condition);
        /// <summary>
        /// This is the only member with a default body, so calling it without an override throws.
        /// </summary>
        [RespCommand("HGETDEL")] RespReply HashGetDelete(RespArgs args) => throw RespNotSupported.For("HGETDEL");
    }
}

/*
 * Declares the key-level command surface of the RESP compatibility layer, binding one or more
 * command words to each method through RespCommand. The members from Delete through
 * LongestCommonSubsequence have no body and must be supplied by an implementing type. Keys, Scan,
 * MoveToDatabase, Migrate and RestoreAsking carry default bodies that throw the result of
 * RespNotSupported.For with their command word, so an implementer may leave them out.
 */
using System.Collections.Generic;

namespace Alachisoft.NCache.SocketServer.Resp.Compatibility
{
    /// <summary>
    /// OSS compatibility commands deliberately deferred from the first
    /// RESP implementation.  Forward declarations are side-effect free and let
    /// routes be added one feature file at a time without changing dispatch.
    /// </summary>
    internal interface IRespKeyCommands
    {
        [RespCommand("DEL")] long Delete(IList<string> keys);
        [RespCommand("UNLINK")] long Unlink(IList<string> keys);
        [RespCommand("EXISTS")] long Exists(IList<string> keys);
        [RespCommand("TYPE")] RespKeyType KeyType(string key);
        [RespCommand("TOUCH")] long Touch(IList<string> keys);
        /// <summary>
        /// The relative, millisecond and absolute forms of EXPIRE share this method, so their
        /// differences can only reach it through the expiry and condition arguments.
        /// </summary>
        [RespCommand("EXPIRE", "PEXPIRE", "EXPIREAT", "PEXPIREAT")] bool Expire(string key, RespExpiry expiry, RespExpiryCondition condition);
        [RespCommand("TTL", "PTTL")] long TimeToLiveMilliseconds(string key);
        [RespCommand("EXPIRETIME", "PEXPIRETIME")] long ExpireTimeMilliseconds(string key);
        [RespCommand("PERSIST")] bool Persist(string key);
        [RespCommand("RANDOMKEY")] string RandomKey();
        [RespCommand("RENAME")] void Rename(string key, string newKey);
        [RespCommand("RENAMENX")] bool RenameIfAbsent(string key, string newKey);
        [RespCommand("COPY")] bool Copy(string source, string destination, bool replace);
        [RespCommand("DUMP")] byte[] Dump(string key);
        [RespCommand("RESTORE")] void Restore(string key, RespExpiry expiry, byte[] serialized, bool replace);
        [RespCommand("OBJECT")] RespReply ObjectIntrospection(RespArgs args);
        /// <summary>
        /// SORT and SORT_RO both map here, and the method receives a readOnly flag alongside the
        /// raw option arguments.
        /// </summary>
        [RespCommand("SORT", "SORT_RO")] RespReply Sort(string key, RespArgs args, bool readOnly);
        [RespCommand("LCS")] RespReply LongestCommonSubsequence(string first, string second, RespArgs args);
        /// <summary>
        /// From here to the end, every member has a default body that throws, so calling one that
        /// is not overridden never reaches an implementation.
        /// </summary>
        [RespCommand("KEYS")] IList<string> Keys(byte[] pattern) => throw RespNotSupported.For("KEYS");
        [RespCommand("SCAN")] RespReply Scan(RespArgs args) => throw RespNotSupported.For("SCAN");
        [RespCommand("MOVE")] bool MoveToDatabase(string key, int database) => throw RespNotSupported.For("MOVE");
        [RespCommand("MIGRATE")] RespReply Migrate(RespArgs args) => throw RespNotSupported.For("MIGRATE");
        [RespCommand("RESTORE-ASKING")] RespReply RestoreAsking(RespArgs args) => throw RespNotSupported.For("RESTORE-ASKING");
    }
}

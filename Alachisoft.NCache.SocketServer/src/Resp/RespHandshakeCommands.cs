/*
 * The handlers read their arguments from the parsed request, write replies through the
 * connection's writer, and keep per-connection settings on the connection state: name, library,
 * reply mode and login. Every path returns Continue, so none of them closes the connection. HELLO
 * checks credentials through RespAuth and applies a name by the same rule CLIENT SETNAME uses.
 * RESET hands the connection's subscriptions back to the pub/sub hub. CLIENT LIST and CONFIG GET
 * draw on providers held by the dispatcher, falling back or leaving a value out when one is null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Alachisoft.NCache.SocketServer.Resp.Cluster;
using Alachisoft.NCache.SocketServer.Resp.Protocol;
using Alachisoft.NCache.SocketServer.Resp.PubSub;

namespace Alachisoft.NCache.SocketServer.Resp
{
    /// <summary>
    /// Connection commands clients send while they set up: HELLO, SELECT, RESET, CLIENT, COMMAND
    /// and CONFIG. Replies are RESP2, the only protocol this server speaks.
    /// </summary>
    internal static class RespHandshakeCommands
    {
        /// <summary>The Redis version the server reports, the same as INFO's redis_version.</summary>
        private const string RedisVersion = "6.2.0";

        public static string NCacheVersion { get { return Common.Monitoring.Version.GetVersion(); } }

        public static RespCommandOutcome Hello(RespRequest request, RespWriter writer, RespConnectionState state, string cacheName,
            Alachisoft.NCache.Security.ICacheSecurityProvider security)
        {
            // Index of the first option; it moves past the protocol version once that is accepted.
            // For HELLO 2 AUTH u p SETNAME app, pos starts at 1, AUTH takes it to 4 and SETNAME to
            // 6, which equals ArgCount and ends the loop.
            int pos = 0;
            if (request.ArgCount > 0)
            {
                long version;
                // Anything that is not a plain integer within the long range, such as "three", is
                // refused before any option is read.
                if (!long.TryParse(request.GetArgAsString(0), NumberStyles.Integer, CultureInfo.InvariantCulture, out version))
                {
                    writer.WriteError("ERR Protocol version is not an integer or out of range");
                    return RespCommandOutcome.Continue;
                }
                // RESP3 frames are not written by this server, so only protocol 2 can be chosen.
                if (version != 2)
                {
                    writer.WriteError("NOPROTO unsupported protocol version");
                    return RespCommandOutcome.Continue;
                }
                pos = 1;
            }

            byte[] user = null, password = null;
            string name = null;
            bool withAuth = false;
            // Options may come in any order and may repeat, with a later one overriding an earlier
            // one. An option without all its values is a syntax error: HELLO 2 AUTH u has three
            // arguments, pos is 1, and 1 + 2 < 3 fails.
            while (pos < request.ArgCount)
            {
                if (request.ArgEquals(pos, "AUTH") && pos + 2 < request.ArgCount)
                {
                    withAuth = true;
                    user = request.GetArg(pos + 1);
                    password = request.GetArg(pos + 2);
                    pos += 3;
                }
                else if (request.ArgEquals(pos, "SETNAME") && pos + 1 < request.ArgCount)
                {
                    name = request.GetArgAsString(pos + 1);
                    pos += 2;
                }
                else
                {
                    writer.WriteError("ERR Syntax error in HELLO option '" + request.GetArgAsString(pos) + "'");
                    return RespCommandOutcome.Continue;
                }
            }

            // Credentials are checked only after every option has parsed and before the name is
            // applied, so a rejected login leaves the connection's name unchanged.
            if (withAuth)
            {
                if (!RespAuth.TryAuthenticateFromHello(user, password, state, cacheName, security))
                {
                    writer.WriteError("WRONGPASS invalid username-password pair or user is disabled.");
                    return RespCommandOutcome.Continue;
                }
            }
            else if (RespAuth.Required && !state.Authenticated)
            {
                // Without AUTH, a connection that still needs to log in is refused and nothing
                // about it changes.
                writer.WriteError("NOAUTH HELLO must be called with the client already authenticated, otherwise the HELLO <proto> AUTH <user> <pass> option can be used to authenticate the client and select the RESP protocol version at the same time");
                return RespCommandOutcome.Continue;
            }

            if (name != null)
            {
                // The name is checked only after authentication has passed; an empty SETNAME value
                // is accepted, since IsValidName has no character to reject.
                if (!IsValidName(name))
                {
                    writer.WriteError(InvalidNameError);
                    return RespCommandOutcome.Continue;
                }
                state.Name = name;
            }

            // Seven name/value pairs are written as one flat array of 14 elements, the RESP2 form
            // of the map RESP3 would send; id is this connection's id.
            writer.WriteArrayHeader(14);
            writer.WriteBulkString("server");
            writer.WriteBulkString("redis");
            writer.WriteBulkString("version");
            writer.WriteBulkString(RedisVersion);
            writer.WriteBulkString("proto");
            writer.WriteInteger(2);
            writer.WriteBulkString("id");
            writer.WriteInteger(state.Id);
            writer.WriteBulkString("mode");
            // mode follows whether the cluster commands are enabled.
            writer.WriteBulkString(RespClusterCommands.Enabled ? "cluster" : "standalone");
            writer.WriteBulkString("role");
            writer.WriteBulkString("master");
            writer.WriteBulkString("modules");
            writer.WriteEmptyArray();
            return RespCommandOutcome.Continue;
        }

        /// <summary>A cache is one keyspace, so database 0 is the only one.</summary>
        public static RespCommandOutcome Select(RespRequest request, RespWriter writer)
        {
            if (request.ArgCount != 1) return WrongArity(writer, "select");
            long index;
            if (!long.TryParse(request.GetArgAsString(0), NumberStyles.Integer, CultureInfo.InvariantCulture, out index))
            {
                writer.WriteError("ERR value is not an integer or out of range");
                return RespCommandOutcome.Continue;
            }
            // Only index 0 exists: SELECT 0 answers OK, SELECT 1 gets the range error, and a
            // non-integer such as SELECT a gets the integer error first.
            if (index != 0)
            {
                writer.WriteError("ERR DB index is out of range");
                return RespCommandOutcome.Continue;
            }
            writer.WriteSimpleString("OK");
            return RespCommandOutcome.Continue;
        }

        /// <summary>
        /// Back to a fresh connection: no subscriptions, no name, replies on, not authenticated.
        /// </summary>
        public static RespCommandOutcome Reset(RespWriter writer, RespConnectionState state, RespPubSubHub pubsub)
        {
            // Subscriptions are dropped through the hub first; the library name and version set by
            // CLIENT SETINFO are not cleared.
            pubsub.RemoveConnection(state);
            state.Name = string.Empty;
            state.RepliesEnabled = true;
            state.SkipNextReply = false;
            state.Authenticated = false;
            state.AuthenticatedUser = null;
            writer.WriteSimpleString("RESET");
            return RespCommandOutcome.Continue;
        }

        public static RespCommandOutcome Client(RespRequest request, RespWriter writer, RespConnectionState state, RespCommandDispatcher dispatcher)
        {
            if (request.ArgCount < 1) return WrongArity(writer, "client");
            // Upper-casing the subcommand makes the match case-insensitive.
            string sub = request.GetArgAsString(0).ToUpperInvariant();
            switch (sub)
            {
                case "ID":
                    writer.WriteInteger(state.Id);
                    break;
                case "SETNAME":
                    if (request.ArgCount != 2) return WrongArity(writer, "client|setname");
                    string name = request.GetArgAsString(1);
                    // An invalid name writes the error and keeps the previous name.
                    if (!IsValidName(name))
                    {
                        writer.WriteError(InvalidNameError);
                        break;
                    }
                    state.Name = name;
                    writer.WriteSimpleString("OK");
                    break;
                case "GETNAME":
                    // An unset or empty name is answered as a null bulk string.
                    writer.WriteBulkString(string.IsNullOrEmpty(state.Name) ? null : state.Name);
                    break;
                case "SETINFO":
                    if (request.ArgCount != 3) return WrongArity(writer, "client|setinfo");
                    // An unrecognised option writes an error and stores nothing.
                    if (request.ArgEquals(1, "LIB-NAME")) state.LibraryName = request.GetArgAsString(2);
                    else if (request.ArgEquals(1, "LIB-VER")) state.LibraryVersion = request.GetArgAsString(2);
                    else
                    {
                        writer.WriteError("ERR Unrecognized option '" + request.GetArgAsString(1) + "'");
                        break;
                    }
                    writer.WriteSimpleString("OK");
                    break;
                case "LIST":
                    // Without a provider from the dispatcher, the reply is this connection's line
                    // alone, ended by the same newline CLIENT INFO adds.
                    Func<string> list = dispatcher.ClientListProvider;
                    writer.WriteBulkString(list != null ? list() : DescribeClient(state) + "\n");
                    break;
                case "INFO":
                    writer.WriteBulkString(DescribeClient(state) + "\n");
                    break;
                case "REPLY":
                    if (request.ArgCount != 2) return WrongArity(writer, "client|reply");
                    // ON writes OK; OFF and SKIP only change state and write no reply here, and
                    // any other argument is a syntax error.
                    if (request.ArgEquals(1, "ON"))
                    {
                        state.RepliesEnabled = true;
                        // The connection decided to drop this reply before the command ran.
                        state.ForceReplyThisCommand = true;
                        writer.WriteSimpleString("OK");
                    }
                    else if (request.ArgEquals(1, "OFF")) state.RepliesEnabled = false;
                    else if (request.ArgEquals(1, "SKIP")) state.SkipNextReply = true;
                    else writer.WriteError("ERR syntax error");
                    break;
                default:
                    writer.WriteError("ERR unknown subcommand '" + request.GetArgAsString(0) + "'. Try CLIENT HELP.");
                    break;
            }
            return RespCommandOutcome.Continue;
        }

        /// <summary>One CLIENT LIST line for a connection, without the line break.</summary>
        public static string DescribeClient(RespConnectionState state)
        {
            int channels, patterns;
            // Both counts are read inside one lock on the connection's SubSync object.
            lock (state.SubSync)
            {
                channels = state.Channels.Count;
                patterns = state.Patterns.Count;
            }
            StringBuilder sb = new StringBuilder();
            sb.Append("id=").Append(state.Id.ToString(CultureInfo.InvariantCulture));
            sb.Append(" addr=").Append(state.RemoteEndPoint);
            sb.Append(" name=").Append(state.Name);
            sb.Append(" db=0");
            sb.Append(" sub=").Append(channels.ToString(CultureInfo.InvariantCulture));
            sb.Append(" psub=").Append(patterns.ToString(CultureInfo.InvariantCulture));
            // P marks a connection with any channel or pattern subscription and N one without; 2
            // channels and 0 patterns give sub=2 psub=0 flags=P.
            sb.Append(" flags=").Append(channels + patterns > 0 ? "P" : "N");
            sb.Append(" tot-net-in=").Append(state.BytesReceived.ToString(CultureInfo.InvariantCulture));
            sb.Append(" tot-net-out=").Append(state.BytesSent.ToString(CultureInfo.InvariantCulture));
            // A connection that never logged in shows user=default; a null name or library value
            // appends nothing, leaving a bare field such as name=.
            sb.Append(" user=").Append(state.AuthenticatedUser ?? "default");
            sb.Append(" lib-name=").Append(state.LibraryName);
            sb.Append(" lib-ver=").Append(state.LibraryVersion);
            return sb.ToString();
        }

        /// <summary>COMMAND, COMMAND COUNT / LIST / INFO / DOCS, from <see cref="RespCommandTable"/>.</summary>
        public static RespCommandOutcome Command(RespRequest request, RespWriter writer)
        {
            // A bare COMMAND returns the full entry of every command in the table.
            if (request.ArgCount == 0)
            {
                writer.WriteArrayHeader(RespCommandTable.Count);
                foreach (RespCommandTable.Entry entry in RespCommandTable.Entries) WriteEntry(writer, entry);
                return RespCommandOutcome.Continue;
            }
            string sub = request.GetArgAsString(0).ToUpperInvariant();
            switch (sub)
            {
                case "COUNT":
                    writer.WriteInteger(RespCommandTable.Count);
                    break;
                case "LIST":
                    writer.WriteArrayHeader(RespCommandTable.Count);
                    foreach (RespCommandTable.Entry entry in RespCommandTable.Entries) writer.WriteBulkString(entry.Name);
                    break;
                case "INFO":
                    // The array length is the number of names asked for, and each unknown name
                    // takes a null slot, so the count always matches: COMMAND INFO get nosuch
                    // gives two elements, an entry and a null, if get is in the table.
                    writer.WriteArrayHeader(request.ArgCount - 1);
                    for (int i = 1; i < request.ArgCount; i++)
                    {
                        RespCommandTable.Entry entry = RespCommandTable.Find(request.GetArgAsString(i));
                        if (entry == null) writer.WriteNull(); else WriteEntry(writer, entry);
                    }
                    break;
                case "DOCS":
                    // No documentation is kept for the commands.
                    writer.WriteEmptyArray();
                    break;
                default:
                    writer.WriteError("ERR unknown subcommand '" + request.GetArgAsString(0) + "'. Try COMMAND HELP.");
                    break;
            }
            return RespCommandOutcome.Continue;
        }

        private static void WriteEntry(RespWriter writer, RespCommandTable.Entry entry)
        {
            // Six elements: name, arity, flags as a nested array of simple strings, then the first
            // key, last key and step positions.
            writer.WriteArrayHeader(6);
            writer.WriteBulkString(entry.Name);
            writer.WriteInteger(entry.Arity);
            writer.WriteArrayHeader(entry.Flags.Length);
            foreach (string flag in entry.Flags) writer.WriteSimpleString(flag);
            writer.WriteInteger(entry.FirstKey);
            writer.WriteInteger(entry.LastKey);
            writer.WriteInteger(entry.Step);
        }

        /// <summary>CONFIG GET over the settings of resp.ncconf the listener started with.</summary>
        public static RespCommandOutcome Config(RespRequest request, RespWriter writer, RespCommandDispatcher dispatcher)
        {
            if (request.ArgCount < 1) return WrongArity(writer, "config");
            // GET is the only subcommand; SET, RESETSTAT and the rest get the unknown-subcommand
            // error.
            if (!request.ArgEquals(0, "GET"))
            {
                writer.WriteError("ERR unknown subcommand '" + request.GetArgAsString(0) + "'. Try CONFIG HELP.");
                return RespCommandOutcome.Continue;
            }
            if (request.ArgCount < 2) return WrongArity(writer, "config|get");

            // Only three parameters are exposed, each read through a dispatcher provider when the
            // reply is built; a parameter whose provider is null is left out of the reply.
            List<KeyValuePair<string, Func<int>>> parameters = new List<KeyValuePair<string, Func<int>>>
            {
                new KeyValuePair<string, Func<int>>("port", dispatcher.PortProvider),
                new KeyValuePair<string, Func<int>>("maxclients", dispatcher.MaxConnectionsProvider),
                new KeyValuePair<string, Func<int>>("timeout", dispatcher.IdleTimeoutProvider),
            };
            List<string> reply = new List<string>();
            foreach (KeyValuePair<string, Func<int>> parameter in parameters)
            {
                if (parameter.Value == null) continue;
                // A parameter is added at most once, on the first pattern that matches, so CONFIG
                // GET * port lists port once; replies follow this list's order, not the order of
                // the patterns.
                for (int i = 1; i < request.ArgCount; i++)
                {
                    // Each pattern is lower-cased before matching, so MAX* and max* ask for the
                    // same names.
                    if (!RespGlob.IsMatch(request.GetArgAsString(i).ToLowerInvariant(), parameter.Key)) continue;
                    reply.Add(parameter.Key);
                    reply.Add(parameter.Value().ToString(CultureInfo.InvariantCulture));
                    break;
                }
            }
            // When nothing matches, the reply is an empty array rather than an error.
            writer.WriteArrayHeader(reply.Count);
            foreach (string item in reply) writer.WriteBulkString(item);
            return RespCommandOutcome.Continue;
        }

        private const string InvalidNameError = "ERR Client names cannot contain spaces, newlines or special characters.";

        /// <summary>Client names are printable ASCII without spaces, as in Redis.</summary>
        private static bool IsValidName(string name)
        {
            foreach (char c in name)
            {
                // Only characters from '!' to '~' pass, so spaces, control characters and anything
                // outside ASCII are refused.
                if (c < '!' || c > '~') return false;
            }
            return true;
        }

        private static RespCommandOutcome WrongArity(RespWriter writer, string command)
        {
            // Writes the wrong-arity error naming the command, such as client|setname, and returns
            // Continue so callers can return it directly.
            writer.WriteError("ERR wrong number of arguments for '" + command + "' command");
            return RespCommandOutcome.Continue;
        }
    }
}

/*
 * Decides whether a handler fits a request. The constructor parses a comma-separated version list
 * and a command name once, ignoring case and surrounding blanks, and CanHandle then compares a
 * message's version and PDU type against them. An unknown token throws at construction, so a bad
 * mapping fails when it is built rather than when a request arrives.
 */
using System;
using System.Linq;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;

namespace Alachisoft.NCache.MetricServer.MetricsAgents.Snmp.Pipeline
{
    /// <summary>
    /// Maps requests of the listed versions ("v1", "v2,v3") and one command ("GET", "GETNEXT",
    /// "GETBULK", "SET") to a handler.
    /// </summary>
    public sealed class HandlerMapping
    {
        private readonly VersionCode[] _versions;
        private readonly SnmpType _command;

        public HandlerMapping(string version, string command, IMessageHandler handler)
        {
            // Each piece is trimmed before parsing, so "v2, v3" gives V2 and V3; a repeated
            // version simply appears twice, which Contains does not mind.
            _versions = version.Split(',').Select(v => ParseVersion(v.Trim())).ToArray();
            _command = ParseCommand(command.Trim());
            Handler = handler;
        }

        public IMessageHandler Handler { get; }

        public bool CanHandle(ISnmpMessage message)
        {
            // Both must match: a mapping for "v2" refuses a v1 GET, and one for "GET" refuses a v2
            // GETNEXT.
            return _versions.Contains(message.Version) && message.Pdu.TypeCode == _command;
        }

        private static VersionCode ParseVersion(string version)
        {
            switch (version.ToLowerInvariant())
            {
                case "v1": return VersionCode.V1;
                case "v2": return VersionCode.V2;
                case "v3": return VersionCode.V3;
                default: throw new ArgumentException("Unknown SNMP version " + version);
            }
        }

        private static SnmpType ParseCommand(string command)
        {
            switch (command.ToUpperInvariant())
            {
                case "GET": return SnmpType.GetRequestPdu;
                case "GETNEXT": return SnmpType.GetNextRequestPdu;
                case "GETBULK": return SnmpType.GetBulkRequestPdu;
                case "SET": return SnmpType.SetRequestPdu;
                default: throw new ArgumentException("Unknown SNMP command " + command);
            }
        }
    }
}

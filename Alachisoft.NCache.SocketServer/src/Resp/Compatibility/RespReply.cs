using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Alachisoft.NCache.SocketServer.Resp.Compatibility
{
    /// <summary>
    /// A command's answer in the repertoire's own terms, neither RESP2 nor RESP3
    /// but what RESP2 and RESP3 connections each serialize from it, so a command
    /// that can answer more than one way returns its distinct answer for each.
    /// </summary>
    internal sealed class RespReply
    {
        /// <summary>
        /// Construction goes only through the factories, which set just the property matching the
        /// kind.
        /// </summary>
        private RespReply(RespReplyKind kind)
        {
            Kind = kind;
        }

        /// <summary>What the reply carries, which tells the reader which
        /// property to consult.</summary>
        public RespReplyKind Kind { get; }

        /// <summary>The text of a status or error, and the digit string of a
        /// RESP3 big number.</summary>
        public string Text { get; private set; }

        /// <summary>The value of an integer or boolean reply.</summary>
        public long Number { get; private set; }

        /// <summary>The value of a double reply.</summary>
        public double Value { get; private set; }

        /// <summary>The bytes of a bulk or verbatim reply.</summary>
        public byte[] Bytes { get; private set; }

        /// <summary>The items of an array, set or push.</summary>
        public IList<RespReply> Items { get; private set; }

        /// <summary>The pairs of a map.</summary>
        public IList<KeyValuePair<RespReply, RespReply>> Entries { get; private set; }

        /// <summary>The nil of either protocol, the value a miss produces.</summary>
        public static RespReply Nil => NilReply;

        /// <summary>The +OK every acknowledging command returns.</summary>
        public static RespReply Ok => OkReply;

        /// <summary>An empty array, which both protocols spell as a single
        /// length zero header.</summary>
        public static RespReply EmptyArray => EmptyArrayReply;

        /// <summary>A status reply.</summary>
        public static RespReply Status(string text)
        {
            // The text is sent as given; a CR or LF inside it is not checked here.
            return new RespReply(RespReplyKind.Status) { Text = text };
        }

        /// <summary>An error reply, carrying a complete
        /// "CODE message" body.</summary>
        public static RespReply Error(string text)
        {
            return new RespReply(RespReplyKind.Error) { Text = text };
        }

        /// <summary>An integer reply.</summary>
        public static RespReply Integer(long value)
        {
            return new RespReply(RespReplyKind.Integer) { Number = value };
        }

        /// <summary>A bulk string carrying the raw bytes, null becoming
        /// nil.</summary>
        public static RespReply Bulk(byte[] value)
        {
            // A null array returns the shared nil rather than a bulk reply with null bytes, so
            // every Bulk reply built here has bytes.
            return value == null
                ? NilReply
                : new RespReply(RespReplyKind.Bulk) { Bytes = value };
        }

        /// <summary>A bulk string from text, encoded as UTF8.</summary>
        public static RespReply Bulk(string value)
        {
            return value == null
                ? NilReply
                : Bulk(Encoding.UTF8.GetBytes(value));
        }

        /// <summary>An array of replies.</summary>
        public static RespReply Array(IList<RespReply> items)
        {
            // A null list becomes an empty array, so writers can read Items without a null check.
            return new RespReply(RespReplyKind.Array)
            {
                Items = items ?? new RespReply[0]
            };
        }

        /// <summary>A set, which RESP2 has no type for and writes as an
        /// array.</summary>
        public static RespReply Set(IList<RespReply> items)
        {
            return new RespReply(RespReplyKind.Set)
            {
                Items = items ?? new RespReply[0]
            };
        }

        /// <summary>A push, which RESP2 has no type for and writes as an
        /// array.</summary>
        public static RespReply Push(IList<RespReply> items)
        {
            return new RespReply(RespReplyKind.Push)
            {
                Items = items ?? new RespReply[0]
            };
        }

        /// <summary>A map, which RESP2 has no type for and writes as a flat
        /// array of the pairs in order.</summary>
        public static RespReply Map(
            IList<KeyValuePair<RespReply, RespReply>> entries)
        {
            // A null list becomes an empty map, so Entries is never null on a reply made here.
            return new RespReply(RespReplyKind.Map)
            {
                Entries = entries
                    ?? new List<KeyValuePair<RespReply, RespReply>>()
            };
        }

        /// <summary>A double reply.</summary>
        public static RespReply Double(double value)
        {
            return new RespReply(RespReplyKind.Double) { Value = value };
        }

        /// <summary>A boolean reply, spelled 0 or 1 on RESP2.</summary>
        public static RespReply Boolean(bool value)
        {
            // Booleans are two shared instances, so Number is always 0 or 1.
            return value ? TrueReply : FalseReply;
        }

        /// <summary>A big number, given as its decimal digits; RESP2 has no
        /// type for it and writes the digits as a bulk string.</summary>
        public static RespReply BigNumber(string digits)
        {
            // The digits are not validated; the caller must pass a decimal string.
            return new RespReply(RespReplyKind.BigNumber)
            {
                Text = digits
            };
        }

        /// <summary>A verbatim string with its three character format;
        /// RESP2 has no type for it and writes the payload alone.</summary>
        public static RespReply Verbatim(byte[] payload, string format)
        {
            // A null format falls back to "txt"; nothing checks that a given format is three
            // characters long.
            return new RespReply(RespReplyKind.Verbatim)
            {
                Bytes = payload,
                Text = format ?? "txt"
            };
        }

        /// <summary>An array of bulk strings, the most common multi-bulk
        /// answer, with nils allowed inside.</summary>
        public static RespReply BulkArray(IList<byte[]> values)
        {
            // A null list gives the shared empty array, while null elements inside become nil
            // entries in order.
            if (values == null) return EmptyArrayReply;
            var items = new RespReply[values.Count];
            for (int i = 0; i < values.Count; ++i)
                items[i] = Bulk(values[i]);
            return Array(items);
        }

        /// <summary>A stream entry's fields as a RESP3 map, which RESP2
        /// flattens to alternating pairs on its own.</summary>
        public static RespReply FieldMap(IList<RespField> fields)
        {
            // A null field list yields an empty map rather than nil.
            var entries = new List<KeyValuePair<RespReply, RespReply>>(
                fields == null ? 0 : fields.Count);
            if (fields != null)
                foreach (RespField field in fields)
                    entries.Add(new KeyValuePair<RespReply, RespReply>(
                        Bulk(field.Name), Bulk(field.Value)));
            return Map(entries);
        }

        /// <summary>Formats a double the way Redis spells one on the wire:
        /// inf and -inf for the infinities, and otherwise round-trip
        /// shortest digits; .NET already writes whole numbers without a
        /// trailing .0, which is what Redis shows too.</summary>
        public static string FormatDouble(double value)
        {
            // The infinities are checked first because "R" formatting would write the culture's
            // infinity symbol, not inf.
            if (double.IsPositiveInfinity(value)) return "inf";
            if (double.IsNegativeInfinity(value)) return "-inf";
            // "R" makes the text parse back to the same double; for example 1.5 gives "1.5" and
            // 3.0 gives "3".
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A short form for logs and tests, not wire bytes; bulk payloads show only their length,
        /// for example "bulk[5]".
        /// </summary>
        public override string ToString()
        {
            switch (Kind)
            {
                case RespReplyKind.Nil:
                    return "nil";
                case RespReplyKind.Status:
                    return "+" + Text;
                case RespReplyKind.Error:
                    return "-" + Text;
                case RespReplyKind.Integer:
                    return Number.ToString(CultureInfo.InvariantCulture);
                case RespReplyKind.Boolean:
                    return Number == 0 ? "false" : "true";
                case RespReplyKind.Double:
                    return FormatDouble(Value);
                case RespReplyKind.BigNumber:
                    return Text;
                case RespReplyKind.Bulk:
                case RespReplyKind.Verbatim:
                    return Bytes == null
                        ? "nil"
                        : "bulk[" + Bytes.Length + "]";
                case RespReplyKind.Map:
                    return "map[" + (Entries == null ? 0 : Entries.Count) + "]";
                // Array, set and push fall through to here and print their item count, for example
                // "set[3]".
                default:
                    return Kind.ToString().ToLowerInvariant()
                        + "[" + (Items == null ? 0 : Items.Count) + "]";
            }
        }

        /// <summary>
        /// These shared replies are returned to many callers and have only private setters, so they
        /// stay unchanged.
        /// </summary>
        private static readonly RespReply NilReply =
            new RespReply(RespReplyKind.Nil);
        private static readonly RespReply OkReply =
            new RespReply(RespReplyKind.Status) { Text = "OK" };
        private static readonly RespReply TrueReply =
            new RespReply(RespReplyKind.Boolean) { Number = 1 };
        private static readonly RespReply FalseReply =
            new RespReply(RespReplyKind.Boolean) { Number = 0 };
        private static readonly RespReply EmptyArrayReply =
            new RespReply(RespReplyKind.Array) { Items = new RespReply[0] };
    }
}

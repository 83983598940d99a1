using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Alachisoft.NCache.Common.Caching;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.SocketServer.Resp.DataTypes;
using Alachisoft.NCache.SocketServer.Resp.Protocol;
using Alachisoft.NCache.SocketServer.Resp.Streams;

namespace Alachisoft.NCache.SocketServer.Resp
{
    /// <summary>
    /// DUMP, RESTORE and RANDOMKEY.
    ///
    /// The DUMP payload is this listener's own format, not Redis's; it is read back
    /// by RESTORE. Layout, integers in BitConverter order:
    ///
    ///     "NCRP"  version:uint8  tag:uint8  body  CRC-32:uint32
    ///
    /// The body is one length-prefixed blob for a string or a counter, and an int32
    /// count followed by that many blobs for a list or a set (twice that many, field
    /// then value, for a hash). The CRC covers everything before it.
    /// </summary>
    internal static class RespSerialise
    {
        // "NCRP" - NCache RESP.
        private static readonly byte[] Magic = new byte[] { 0x4E, 0x43, 0x52, 0x50 };

        // Any change to the layout bumps this byte.
        private const byte FormatVersion = 1;

        /// <summary>
        /// Tag values are written into payloads, so an existing tag must never be renumbered, or
        /// older DUMP output would restore as the wrong type.
        /// </summary>
        private const byte TagString = 1;   // one blob: the value's bytes.
        private const byte TagList = 2;     // members, head to tail.
        private const byte TagSet = 3;      // members, in no defined order.
        private const byte TagHash = 4;     // alternating field, value.
        private const byte TagCounter = 5;  // one blob: the counter as decimal ASCII text.

        /// <summary>DUMP key - the value, serialised, and null for an absent key.</summary>
        public static RespCommandOutcome Dump(
            RespRequest request,
            RespWriter writer,
            RespCacheGateway gateway,
            RespDataTypeGateway dt,
            RespStreamStore streams)
        {
            if (request.ArgCount != 1)
            {
                return WrongArgs(writer, "dump");
            }

            string key = Text(request.GetArg(0));
            EntryType? type = gateway.GetEntryType(key);
            if (!type.HasValue)
            {
                writer.WriteNull();
                return RespCommandOutcome.Continue;
            }

            // A stream is three keys and this payload format carries one.
            if (type.Value == EntryType.List && streams != null && streams.IsStream(key))
            {
                writer.WriteError("ERR DUMP of a stream is not supported: a stream is three keys "
                    + "and this payload format carries one");
                return RespCommandOutcome.Continue;
            }

            byte[] payload;
            // Any failure while reading the value, unsupported type included, becomes a single
            // RESP error rather than ending the connection.
            try
            {
                payload = Encode(key, type.Value, gateway, dt);
            }
            catch (Exception)
            {
                writer.WriteError("ERR this key's type cannot be serialised");
                return RespCommandOutcome.Continue;
            }

            writer.WriteBulkString(payload);
            return RespCommandOutcome.Continue;
        }

        /// <summary>Magic, the version byte, the tag, the elements, then the CRC.</summary>
        private static byte[] Encode(
            string key, EntryType type, RespCacheGateway gateway, RespDataTypeGateway dt)
        {
            using (MemoryStream buffer = new MemoryStream())
            {
                buffer.Write(Magic, 0, Magic.Length);
                buffer.WriteByte(FormatVersion);

                switch (type)
                {
                    case EntryType.String:
                        buffer.WriteByte(TagString);
                        // A string value that vanished between the type check and the read is
                        // dumped as empty rather than failing.
                        WriteBlob(buffer, gateway.Get(key) ?? new byte[0]);
                        break;

                    case EntryType.Counter:
                        buffer.WriteByte(TagCounter);
                        WriteBlob(buffer, System.Text.Encoding.UTF8.GetBytes(
                            dt.CounterGet(key).ToString(CultureInfo.InvariantCulture)));
                        break;

                    case EntryType.List:
                    // A queue is dumped with the list tag, so it restores as a list.
                    case EntryType.Queue:
                        {
                            buffer.WriteByte(TagList);
                            // The count is taken before the range read; if the list changes in
                            // between, the written count and the number of blobs can disagree, and
                            // RESTORE then rejects the payload.
                            int count = dt.Count(key, DistributedDataType.List);
                            WriteCount(buffer, count);
                            if (count > 0)
                            {
                                foreach (Common.JSON.ExtendedJsonValueBase value in dt.ListRange(key, 0, count))
                                {
                                    WriteBlob(buffer, RespValueCodec.FromRaw(value) ?? new byte[0]);
                                }
                            }
                            break;
                        }

                    case EntryType.Set:
                        {
                            buffer.WriteByte(TagSet);
                            List<Common.JSON.ExtendedJsonValueBase> members = dt.All(key, DistributedDataType.Set);
                            WriteCount(buffer, members.Count);
                            foreach (Common.JSON.ExtendedJsonValueBase value in members)
                            {
                                WriteBlob(buffer, RespValueCodec.FromTagged(value) ?? new byte[0]);
                            }
                            break;
                        }

                    case EntryType.Dictionary:
                        {
                            buffer.WriteByte(TagHash);
                            List<KeyValuePair<string, Common.JSON.ExtendedJsonValueBase>> pairs =
                                dt.AllPairs(key);
                            WriteCount(buffer, pairs.Count);
                            foreach (KeyValuePair<string, Common.JSON.ExtendedJsonValueBase> pair in pairs)
                            {
                                WriteBlob(buffer, System.Text.Encoding.UTF8.GetBytes(pair.Key));
                                WriteBlob(buffer, RespValueCodec.FromRaw(pair.Value) ?? new byte[0]);
                            }
                            break;
                        }

                    default:
                        throw new NotSupportedException("entry type " + type);
                }

                byte[] body = buffer.ToArray();
                // Example: a 20-byte body gives a 24-byte payload, with the CRC of bytes 0 to 19
                // stored at bytes 20 to 23.
                byte[] crc = BitConverter.GetBytes(Crc32(body, 0, body.Length));
                byte[] framed = new byte[body.Length + 4];
                Buffer.BlockCopy(body, 0, framed, 0, body.Length);
                Buffer.BlockCopy(crc, 0, framed, body.Length, 4);
                return framed;
            }
        }

        /// <summary>
        /// RESTORE key ttl serialized [REPLACE] [ABSTTL] [IDLETIME s] [FREQ n].
        ///
        /// The payload is fully decoded before REPLACE removes the existing key, so a
        /// bad payload is refused and the existing key survives.
        ///
        /// TTL is in milliseconds and 0 means no expiry; a negative TTL is an error.
        /// ABSTTL reads the TTL as milliseconds since the epoch.
        /// IDLETIME and FREQ are accepted and ignored.
        /// </summary>
        public static RespCommandOutcome Restore(
            RespRequest request,
            RespWriter writer,
            RespCacheGateway gateway,
            RespDataTypeGateway dt)
        {
            if (request.ArgCount < 3)
            {
                return WrongArgs(writer, "restore");
            }

            string key = Text(request.GetArg(0));

            long ttl;
            if (!TryLong(request.GetArg(1), out ttl) || ttl < 0)
            {
                writer.WriteError("ERR Invalid TTL value, must be >= 0");
                return RespCommandOutcome.Continue;
            }

            byte[] payload = request.GetArg(2) ?? new byte[0];

            bool replace = false;
            bool absolute = false;
            for (int i = 3; i < request.ArgCount; i++)
            {
                if (request.ArgEquals(i, "REPLACE"))
                {
                    replace = true;
                }
                else if (request.ArgEquals(i, "ABSTTL"))
                {
                    absolute = true;
                }
                else if (request.ArgEquals(i, "IDLETIME") && i + 1 < request.ArgCount)
                {
                    // Accepted, ignored.
                    i++;
                }
                else if (request.ArgEquals(i, "FREQ") && i + 1 < request.ArgCount)
                {
                    // Accepted, ignored.
                    i++;
                }
                else
                {
                    return SyntaxError(writer);
                }
            }

            // Without REPLACE an existing key is refused before any decode work is done.
            if (!replace && gateway.GetEntryType(key).HasValue)
            {
                writer.WriteError("BUSYKEY Target key name already exists.");
                return RespCommandOutcome.Continue;
            }

            // Decode BEFORE touching the key (see Restore's summary).
            byte tag;
            List<byte[]> blobs = new List<byte[]>();
            string decodeError = Decode(payload, out tag, blobs);
            if (decodeError != null)
            {
                writer.WriteError("ERR " + decodeError);
                return RespCommandOutcome.Continue;
            }

            if (replace)
            {
                new RespStreamStore(dt).Delete(key);
            }

            if (!Rebuild(key, tag, blobs, gateway, dt, writer))
            {
                return RespCommandOutcome.Continue;
            }

            // A TTL of 0 leaves the restored key without expiry.
            if (ttl > 0)
            {
                // Example: an ABSTTL of 1,700,000,005,000 at a current time of 1,700,000,000,000
                // ms leaves a relative TTL of 5,000 ms.
                long ttlMs = absolute
                    ? ttl - (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds
                    : ttl;
                if (ttlMs <= 0)
                {
                    // Already past: the key is removed again.
                    dt.DeleteKey(key);
                }
                else
                {
                    dt.SetTtlMilliseconds(key, ttlMs);
                }
            }

            writer.WriteSimpleString("OK");
            return RespCommandOutcome.Continue;
        }

        /// <summary>
        /// Validates the payload and reads its elements.
        ///
        /// Returns null on success and the RESP error text (without the ERR prefix) on
        /// failure. Every length is checked against the bytes actually remaining.
        /// </summary>
        private static string Decode(byte[] payload, out byte tag, List<byte[]> blobs)
        {
            tag = 0;
            // Smallest frame: 4 magic, 1 version, 1 tag and 4 CRC bytes, so 10 bytes; anything
            // shorter cannot hold a CRC to check.
            if (payload == null || payload.Length < Magic.Length + 2 + 4)
            {
                return "DUMP payload version or checksum are wrong";
            }

            for (int i = 0; i < Magic.Length; i++)
            {
                if (payload[i] != Magic[i])
                {
                    return "DUMP payload version or checksum are wrong";
                }
            }

            int crcAt = payload.Length - 4;
            uint declared = BitConverter.ToUInt32(payload, crcAt);
            // The CRC is checked before the version is read, so a corrupted version byte reports
            // the same error as a bad checksum.
            if (Crc32(payload, 0, crcAt) != declared)
            {
                return "DUMP payload version or checksum are wrong";
            }

            int at = Magic.Length;
            if (payload[at++] != FormatVersion)
            {
                return "DUMP payload version or checksum are wrong";
            }
            tag = payload[at++];

            try
            {
                switch (tag)
                {
                    case TagString:
                    case TagCounter:
                        blobs.Add(ReadBlob(payload, ref at));
                        break;

                    case TagList:
                    case TagSet:
                        {
                            int count = ReadCount(payload, ref at);
                            for (int i = 0; i < count; i++)
                            {
                                blobs.Add(ReadBlob(payload, ref at));
                            }
                            break;
                        }

                    case TagHash:
                        {
                            int count = ReadCount(payload, ref at);
                            // A huge count does not allocate up front; ReadBlob runs out of bytes
                            // and throws first. count * 2 can overflow for large counts and end
                            // the loop early; the trailing-bytes check then rejects the frame.
                            for (int i = 0; i < count * 2; i++)
                            {
                                blobs.Add(ReadBlob(payload, ref at));
                            }
                            break;
                        }

                    default:
                        return "Bad data format";
                }
            }
            catch (Exception)
            {
                return "Bad data format";
            }

            // Requires the elements to end exactly where the CRC starts, so extra bytes are
            // refused even when the checksum matches.
            if (at != crcAt)
            {
                return "Bad data format";   // trailing bytes inside a "valid" frame
            }

            return null;
        }

        /// <summary>Re-creates the decoded value; false means an error was already written.</summary>
        private static bool Rebuild(
            string key, byte tag, IList<byte[]> blobs,
            RespCacheGateway gateway, RespDataTypeGateway dt, RespWriter writer)
        {
            switch (tag)
            {
                case TagString:
                    // Set with a null expiry means the key is stored with no expiry; any TTL is
                    // applied by the caller.
                    gateway.Set(key, blobs.Count > 0 ? blobs[0] : new byte[0], null);
                    return true;

                case TagCounter:
                    long counter;
                    if (blobs.Count == 0 || !long.TryParse(
                        System.Text.Encoding.UTF8.GetString(blobs[0]),
                        NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out counter))
                    {
                        writer.WriteError("ERR Bad data format");
                        return false;
                    }
                    if (!dt.Ensure(key, DistributedDataType.Counter))
                    {
                        return WrongTypeFalse(writer);
                    }
                    dt.CounterSet(key, counter);
                    return true;

                case TagList:
                    if (!dt.Ensure(key, DistributedDataType.List))
                    {
                        return WrongTypeFalse(writer);
                    }
                    if (blobs.Count > 0)
                    {
                        // Blobs are pushed in payload order, head to tail, which keeps the dumped
                        // list's order.
                        dt.ListPush(key, new List<byte[]>(blobs), false);
                    }
                    return true;

                case TagSet:
                    if (!dt.Ensure(key, DistributedDataType.Set))
                    {
                        return WrongTypeFalse(writer);
                    }
                    if (blobs.Count > 0)
                    {
                        dt.SetAdd(key, new List<byte[]>(blobs));
                    }
                    return true;

                case TagHash:
                    if (!dt.Ensure(key, DistributedDataType.Dictionary))
                    {
                        return WrongTypeFalse(writer);
                    }
                    Dictionary<string, byte[]> fields =
                        new Dictionary<string, byte[]>(StringComparer.Ordinal);
                    for (int i = 0; i + 1 < blobs.Count; i += 2)
                    {
                        // A repeated field keeps its last value.
                        fields[System.Text.Encoding.UTF8.GetString(blobs[i])] = blobs[i + 1];
                    }
                    if (fields.Count > 0)
                    {
                        dt.HashSet(key, fields);
                    }
                    return true;

                default:
                    writer.WriteError("ERR Bad data format");
                    return false;
            }
        }

        /// <summary>
        /// RANDOMKEY - a key, or null on an empty cache.
        ///
        /// NOT uniform: this picks at random from the first non-empty chunk of the key
        /// enumeration.
        /// </summary>
        public static RespCommandOutcome RandomKey(
            RespRequest request, RespWriter writer, RespCacheGateway gateway)
        {
            if (request.ArgCount != 0)
            {
                return WrongArgs(writer, "randomkey");
            }

            EnumerationPointer pointer = null;
            bool complete;
            List<string> keys = gateway.NextKeyChunk(ref pointer, out complete);

            // An empty chunk is not the end: keep pulling until there is one to answer
            // from or the enumeration is exhausted, at most eight more times.
            int retries = 0;
            // Bounded at nine chunks in all, so a cache of mostly empty chunks can answer null
            // even though keys exist.
            while (keys.Count == 0 && !complete && retries++ < 8)
            {
                keys = gateway.NextKeyChunk(ref pointer, out complete);
            }

            if (keys.Count == 0)
            {
                writer.WriteNull();
                return RespCommandOutcome.Continue;
            }

            // A new Random per call; its default seeding is enough, since nothing here needs a
            // repeatable pick.
            Random random = new Random();
            writer.WriteBulkString(System.Text.Encoding.UTF8.GetBytes(keys[random.Next(keys.Count)]));
            return RespCommandOutcome.Continue;
        }

        // ------------------------------------------------------------------ framing

        private static void WriteCount(Stream buffer, int count)
        {
            byte[] bytes = BitConverter.GetBytes(count);
            buffer.Write(bytes, 0, 4);
        }

        private static int ReadCount(byte[] payload, ref int at)
        {
            // BitConverter reads in machine byte order, so payloads move only between hosts of the
            // same endianness.
            int count = BitConverter.ToInt32(payload, at);
            at += 4;
            if (count < 0)
            {
                throw new InvalidDataException("negative count");
            }
            return count;
        }

        private static void WriteBlob(Stream buffer, byte[] value)
        {
            WriteCount(buffer, value.Length);
            buffer.Write(value, 0, value.Length);
        }

        /// <summary>Bounded by the bytes actually remaining - never by the declared length.</summary>
        private static byte[] ReadBlob(byte[] payload, ref int at)
        {
            int length = ReadCount(payload, ref at);
            // The check uses the bytes left before the CRC. Example: a 30-byte payload with the
            // cursor at 20 allows at most 6 blob bytes. A very large length makes at + length wrap
            // negative and slip past this check; Buffer.BlockCopy then throws, which Decode
            // reports as bad format.
            if (at + length > payload.Length - 4)   // the last four octets are the CRC
            {
                throw new InvalidDataException("blob overruns payload");
            }
            byte[] blob = new byte[length];
            Buffer.BlockCopy(payload, at, blob, 0, length);
            at += length;
            return blob;
        }

        /// <summary>
        /// CRC-32, reflected polynomial 0xEDB88320, initial value all bits set, final
        /// value inverted - the variant zlib, gzip and PNG use.
        /// </summary>
        private static uint Crc32(byte[] data, int offset, int length)
        {
            uint crc = 0xFFFFFFFFu;
            for (int i = offset; i < offset + length; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
                }
            }
            return ~crc;
        }

        private static bool WrongTypeFalse(RespWriter writer)
        {
            writer.WriteError("WRONGTYPE Operation against a key holding the wrong kind of value");
            return false;
        }

        // ------------------------------------------------------------------ helpers

        private static bool TryLong(byte[] raw, out long value)
        {
            value = 0;
            if (raw == null || raw.Length == 0)
            {
                return false;
            }
            return long.TryParse(System.Text.Encoding.UTF8.GetString(raw),
                NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value);
        }

        private static RespCommandOutcome SyntaxError(RespWriter writer)
        {
            writer.WriteError("ERR syntax error");
            return RespCommandOutcome.Continue;
        }

        private static RespCommandOutcome WrongArgs(RespWriter writer, string command)
        {
            writer.WriteError("ERR wrong number of arguments for '" + command + "' command");
            return RespCommandOutcome.Continue;
        }

        private static string Text(byte[] value)
        {
            return value == null ? string.Empty : System.Text.Encoding.UTF8.GetString(value);
        }
    }
}

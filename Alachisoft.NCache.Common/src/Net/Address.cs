/*
 * Identifies an endpoint by IPAddress and port and resolves host names to IPv4 at construction.
 * compare orders by address bytes and then port, and it backs CompareTo and Equals; GetHashCode
 * combines the same two fields, and Clone and compact serialization copy them.
 */
using System;
using System.Net;
using System.Net.Sockets;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Common.Net
{
    /// <summary>
    /// Network endpoint of a cluster member: an IP address and a port. Addresses order by IP bytes,
    /// then port.
    /// </summary>
    [Serializable]
    public class Address : IComparable, ICloneable, ICompactSerializable
    {
        private IPAddress _ipAddress;
        private int _port;

        public Address()
        {
        }

        public Address(IPAddress ipAddress, int port)
        {
            _ipAddress = ipAddress;
            _port = port;
        }

        /// <summary>The host may be an IP address or a name, which is resolved to its first IPv4 address.</summary>
        public Address(string host, int port)
        {
            // A host that parses as an IPv4 or IPv6 literal is kept as it is; only names go to
            // DNS.
            if (!IPAddress.TryParse(host, out _ipAddress))
            {
                // Dns.GetHostAddresses throws when the name cannot be resolved, and IPv6 results
                // are skipped here.
                foreach (IPAddress candidate in Dns.GetHostAddresses(host))
                {
                    if (candidate.AddressFamily == AddressFamily.InterNetwork)
                    {
                        _ipAddress = candidate;
                        break;
                    }
                }
                // A failed TryParse left _ipAddress null, so it is still null here only if the
                // name had no IPv4 address.
                if (_ipAddress == null)
                    throw new ArgumentException("No IPv4 address found for host '" + host + "'.", nameof(host));
            }
            _port = port;
        }

        public IPAddress IpAddress => _ipAddress;

        public int Port { get => _port; set => _port = value; }

        /// <summary>Negative, zero or positive as this address sorts before, equal to or after <paramref name="other"/>.</summary>
        public int compare(Address other)
        {
            // Every address sorts after null.
            if (other == null) return 1;
            // A missing IP compares as zero bytes, so it sorts before any real address, and two
            // missing IPs fall through to the port.
            byte[] mine = _ipAddress?.GetAddressBytes() ?? Array.Empty<byte>();
            byte[] theirs = other._ipAddress?.GetAddressBytes() ?? Array.Empty<byte>();
            // IPv4 has 4 bytes and IPv6 has 16, so every IPv4 address sorts before every IPv6 one.
            if (mine.Length != theirs.Length) return mine.Length.CompareTo(theirs.Length);
            for (int i = 0; i < mine.Length; i++)
            {
                if (mine[i] != theirs[i]) return mine[i].CompareTo(theirs[i]);
            }
            return _port.CompareTo(other._port);
        }

        public int CompareTo(object obj)
        {
            return compare(obj as Address);
        }

        public override bool Equals(object obj)
        {
            return obj is Address other && compare(other) == 0;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(_ipAddress, _port);
        }

        public override string ToString()
        {
            // A missing IP prints as "<null>", for example "<null>:0".
            return (_ipAddress?.ToString() ?? "<null>") + ":" + _port;
        }

        public object Clone()
        {
            // Only the Address object is new; the clone holds the same IPAddress instance.
            return new Address(_ipAddress, _port);
        }

        public void Deserialize(CompactReader reader)
        {
            // A missing IP was written as a null object and reads back as a null IP.
            byte[] bytes = reader.ReadObject() as byte[];
            _ipAddress = bytes == null ? null : new IPAddress(bytes);
            _port = reader.ReadInt32();
        }

        public void Serialize(CompactWriter writer)
        {
            // Writes the raw 4 or 16 address bytes as an object so that a missing IP can be
            // written as null, then the port.
            writer.WriteObject(_ipAddress?.GetAddressBytes());
            writer.Write(_port);
        }
    }
}

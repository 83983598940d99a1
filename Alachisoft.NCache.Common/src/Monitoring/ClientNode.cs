/*
 * A client connection seen by the monitor, built on Node with a client id and a runtime context.
 * Equality, hashing and compact serialization each defer to the base class first and then add
 * these two fields.
 */
using System;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Common.Monitoring
{
    /// <summary>
    /// A client connected to a cache server: its address, its client id and the kind of client.
    /// </summary>
    [Serializable]
    public class ClientNode : Node
    {
        private string _clientId;
        private RtContextValue _clientContext = RtContextValue.NCACHE;

        public ClientNode()
        {
        }

        public ClientNode(string clientId, Address address) : base(clientId, address)
        {
            _clientId = clientId;
        }

        public string ClientID
        {
            get { return _clientId; }
            set { _clientId = value; }
        }

        public RtContextValue ClientContext
        {
            get { return _clientContext; }
            set { _clientContext = value; }
        }

        public override bool Equals(object obj)
        {
            // Two clients are equal only when the base comparison holds and their client ids also
            // match, so clients with the same base identity but different ids are unequal.
            return base.Equals(obj) && ((ClientNode)obj)._clientId == _clientId;
        }

        public override int GetHashCode()
        {
            // The hash uses the base class only. Clients that differ only by id share a hash, but
            // equal clients still hash alike.
            return base.GetHashCode();
        }

        public override void Serialize(CompactWriter writer)
        {
            base.Serialize(writer);
            writer.Write(_clientId);
            // Written after the base fields and read back in that same order. The context travels
            // as its int value.
            writer.Write((int)_clientContext);
        }

        public override void Deserialize(CompactReader reader)
        {
            base.Deserialize(reader);
            _clientId = reader.ReadString();
            _clientContext = (RtContextValue)reader.ReadInt32();
        }
    }
}

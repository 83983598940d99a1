using System.Collections;
using Alachisoft.NCache.Common.Net;

namespace Alachisoft.NGroups.Util
{
    /// <summary>The reply of one member to a call: its value, or that it never came or the member was lost.</summary>
    public class Rsp
    {
        public Rsp(Address sender)
        {
            Sender = sender;
        }

        public Address Sender { get; }

        public object Value { get; set; }

        public bool Received { get; set; }

        public bool Suspected { get; set; }

        public override string ToString()
        {
            return "[" + Sender + (Received ? ": " + Value : Suspected ? ": suspected" : ": no reply") + "]";
        }
    }

    /// <summary>The replies to a call to several members, one per member called.</summary>
    public class RspList
    {
        private readonly ArrayList _rsps = new ArrayList();

        public void addRsp(Rsp rsp)
        {
            lock (_rsps) _rsps.Add(rsp);
        }

        public int size()
        {
            lock (_rsps) return _rsps.Count;
        }

        public object elementAt(int i)
        {
            lock (_rsps) return _rsps[i];
        }
    }
}

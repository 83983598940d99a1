/*
 * Holds a domain controller's host and port, filled from the configuration attributes host and
 * port, and carries both through compact serialization.
 */
using System;
using Alachisoft.NCache.Common.Configuration;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Common
{
    [Serializable]
    public class DomainController : ICompactSerializable
    {
        private string _domainControllerName;
        private int _port;

        [ConfigurationAttribute("host")]
        public string DomainControllerName
        {
            get { return _domainControllerName; }
            set { _domainControllerName = value; }
        }

        [ConfigurationAttribute("port")]
        public int Port
        {
            get { return _port; }
            set { _port = value; }
        }


        public void Deserialize(CompactReader reader)
        {
            // The name is read as an object and cast with as, so a null written by WriteObject
            // comes back null. The port follows as a plain Int32, in the order Serialize writes.
            _domainControllerName = reader.ReadObject() as string;
            _port = reader.ReadInt32();
        }

        public void Serialize(CompactWriter writer)
        {
            writer.WriteObject(_domainControllerName);
            writer.Write(_port);
        }
    }
}

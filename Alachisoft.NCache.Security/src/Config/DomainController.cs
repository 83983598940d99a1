/*
 * Describes one LDAP server as a host name and port, bound to the host and port attributes of its
 * configuration element. It supports copying and compact serialization of both values.
 */
using System;
using Alachisoft.NCache.Common.Configuration;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Security.Config
{
    [Serializable]
    public class DomainController : ICompactSerializable, ICloneable
    {
        private string _domainControllerName;
        /// <summary>
        /// A new instance holds port 0 until a value is assigned or deserialized.
        /// </summary>
        private int _port;

        public DomainController()
        {

        }


        [ConfigurationAttribute("host")]
        public String DomainControllerName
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

        #region ICloneable Members

        public object Clone()
        {
            DomainController domainController = new DomainController();
            domainController.DomainControllerName = this.DomainControllerName != null ? (string)this.DomainControllerName.Clone() : null;
            domainController.Port = this.Port;

            return domainController;
        }

        #endregion

        #region ICompactSerializable Members

        /// <summary>
        /// Reads the host and then the port, the same order Serialize writes them; changing one
        /// method without the other breaks the stream format.
        /// </summary>
        public void Deserialize(CompactReader reader)
        {
            // A null or non-string object leaves the host null.
            _domainControllerName = reader.ReadObject() as string;
            _port = reader.ReadInt32();
        }

        public void Serialize(CompactWriter writer)
        {
            writer.WriteObject(_domainControllerName);
            writer.Write(_port);
        }

        #endregion
    }
}

using System;
using Alachisoft.NCache.Common.Configuration;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Common
{
    [Serializable]
    [ConfigurationRoot("cache-security")]
    public class SecurityConfig : ICompactSerializable
    {
        private bool _enabled;
        private DomainController _domainController = new DomainController();
        private DomainController _secondaryDC = new DomainController();
        private Administrators _administrator = new Administrators();

        [ConfigurationAttribute("enabled")]
        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        [ConfigurationSection("ldap")]
        public DomainController DomainController
        {
            get { return _domainController; }
            set { _domainController = value; }
        }

        [ConfigurationSection("ldap-secondary")]
        public DomainController SecondaryDomainController
        {
            get { return _secondaryDC; }
            set { _secondaryDC = value; }
        }

        [ConfigurationSection("administrators")]
        public Administrators Administrator
        {
            get { return _administrator; }
            set { _administrator = value; }
        }


        public void Deserialize(CompactReader reader)
        {
            _enabled = reader.ReadBoolean();
            _domainController = reader.ReadObject() as DomainController;
            _secondaryDC = reader.ReadObject() as DomainController;
            _administrator = reader.ReadObject() as Administrators;
        }

        public void Serialize(CompactWriter writer)
        {
            writer.Write(_enabled);
            writer.WriteObject(_domainController);
            writer.WriteObject(_secondaryDC);
            writer.WriteObject(_administrator);
        }
    }
}

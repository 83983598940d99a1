// Stand-in for LdapForNet's entry types (the library is not served): an entry's DN and its
// attributes, read as text, by name (LDAP attribute names ignore case).
using System;
using System.Collections.Generic;
using System.Linq;

namespace LdapForNet
{
    public class LdapEntry
    {
        public LdapEntry(string dn, Dictionary<string, List<string>> attributes)
        {
            Dn = dn;
            Attributes = new Dictionary<string, List<string>>(attributes, StringComparer.OrdinalIgnoreCase);
            DirectoryAttributes = new LdapAttributeCollection(Attributes);
        }

        public string Dn { get; }

        public Dictionary<string, List<string>> Attributes { get; }

        public LdapAttributeCollection DirectoryAttributes { get; }
    }

    public class LdapAttributeCollection
    {
        private readonly Dictionary<string, List<string>> _attributes;

        internal LdapAttributeCollection(Dictionary<string, List<string>> attributes)
        {
            _attributes = attributes;
        }

        public bool Contains(string name) => _attributes.ContainsKey(name);

        public LdapAttribute this[string name] => new LdapAttribute(name, _attributes[name]);
    }

    public class LdapAttribute
    {
        private readonly List<string> _values;

        internal LdapAttribute(string name, List<string> values)
        {
            Name = name;
            _values = values;
        }

        public string Name { get; }

        /// <summary>
        /// Values are held only as text, so GetValues&lt;byte[]&gt; throws here, while LdapForNet
        /// can also return attribute values as raw bytes.
        /// </summary>
        public IEnumerable<T> GetValues<T>() => _values.Select(value => (T)Convert.ChangeType(value, typeof(T)));
    }
}

/*
 * Abstract attribute base that stores whether a configuration property is required and whether it
 * is a collection; only the required flag is exposed.
 */
using System;

namespace Alachisoft.NCache.Common.Configuration
{
    public abstract class ConfigurationAttributeBase : Attribute
    {
        private bool _isRequired;
        private bool _isCollection;

        public ConfigurationAttributeBase(bool isRequired, bool isCollection)
        {
            _isRequired = isRequired;
            _isCollection = isCollection;
        }

        public bool IsRequired
        {
            get { return _isRequired; }
        }
    }
}

using System;

namespace Alachisoft.NCache.Runtime.Exceptions
{
    /// <summary>
    /// The configuration is missing, invalid or cannot be applied.
    /// </summary>
    public class ConfigurationException : CacheException
    {
        public ConfigurationException(string message) : base(message)
        {
        }

        public ConfigurationException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}

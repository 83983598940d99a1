using System;

namespace Alachisoft.NCache.Runtime.Exceptions
{
    /// <summary>
    /// The remote object a call was made on has not been created on the server.
    /// </summary>
    public class ObjectNotInitializedException : CacheException
    {
        public ObjectNotInitializedException(string message) : base(message)
        {
        }
    }
}

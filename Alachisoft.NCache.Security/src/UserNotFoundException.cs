/*
 * Exception for a user that cannot be found, carrying a message and an optional inner exception.
 * The SerializationInfo constructor lets it be rebuilt during deserialization.
 */
using System;
using System.Runtime.Serialization;

namespace Alachisoft.NCache.Security
{
    [Serializable]
    public class UserNotFoundException : Exception
    {
        public UserNotFoundException(string errorMessage) : this(errorMessage, null)
        {
        }

        public UserNotFoundException(string errorMessage, Exception innerException) : base(errorMessage, innerException)
        {
        }

        public UserNotFoundException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}

/*
 * Exception for an unregistered node. Its Message is a fixed text looked up by error code in
 * ErrorMessages and carries no node details.
 */
using Alachisoft.NCache.Common.ErrorHandling;
using System;

namespace Alachisoft.NCache.WebManager.Exceptions
{
    public class UnregisteredNodeException : WebManagerExceptionBase
    {
        public sealed override string Message
            => ErrorMessages.GetErrorMessage(15021);

        public UnregisteredNodeException(Exception innerException = null) : base(innerException)
        {
        }
    }
}

/*
 * Takes its message from ErrorMessages.GetErrorMessage using a fixed error code and no arguments,
 * so this class holds no message text of its own.
 */
using System;
using Alachisoft.NCache.Common.ErrorHandling;

namespace Alachisoft.NCache.WebManager.Exceptions
{
    public class UnregisteredNodeException : WebManagerExceptionBase
    {
        private const int NodeNotRegisteredErrorCode = 15021;

        public override sealed string Message
        {
            get
            {
                return ErrorMessages.GetErrorMessage(NodeNotRegisteredErrorCode, Array.Empty<string>());
            }
        }
        public UnregisteredNodeException(System.Exception innerException = null) : base(innerException)
        {
        }
    }
}

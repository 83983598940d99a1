/*
 * Exception for a node whose name could not be fetched; Message pads a fixed phrase with the
 * stored IP and adds a period.
 */
using System;

namespace Alachisoft.NCache.WebManager.Exceptions
{
    public class FailedFetchingNodeNameException : WebManagerExceptionBase
    {
        public sealed override string Message
        {
            get
            {
                const string baseMessage = "Unable to fetch name of node";

                string message = PadSpecialWord(baseMessage, nodeIp);
                message += ".";

                return message;
            }
        }

        /// <summary>
        /// The constructor always overwrites this empty default, so a null ip is kept as null.
        /// </summary>
        private readonly string nodeIp = "";

        public FailedFetchingNodeNameException(string ip, Exception innerException = null) : base(innerException)
        {
            nodeIp = ip;
        }
    }
}

using System;
using System.Collections.Generic;
using Alachisoft.NCache.Common.Util;

namespace Alachisoft.NCache.SocketServer.Command
{
    /// <summary>Whether a command ran or failed.</summary>
    internal enum OperationResult
    {
        Success,
        Failure
    }

    /// <summary>
    /// A handler of one client command: <see cref="ExecuteCommand"/> runs it and leaves the framed
    /// replies in <see cref="SerializedResponsePackets"/>, which the client manager sends.
    /// </summary>
    internal abstract class CommandBase
    {
        protected IList<byte[]> _serializedResponsePackets = new List<byte[]>();

        /// <summary>The view id of clients older than version 1, which send none: the operation is not tied to a view of the cluster.</summary>
        protected const string forcedViewId = "-1";

        /// <summary>
        /// The request id of a command that could not be parsed; "-2" means the client waits for
        /// no reply, so a parse failure sends none.
        /// </summary>
        protected string immatureId = "-1";

        public IList<byte[]> SerializedResponsePackets
        {
            get { return _serializedResponsePackets; }
        }

        /// <summary>Whether the command ran; a handler that records it says so.</summary>
        internal virtual OperationResult OperationResult
        {
            get { return OperationResult.Success; }
        }

        /// <summary>Whether the command's data may come in more than one piece.</summary>
        public virtual bool CanHaveLargedata
        {
            get { return false; }
        }

        /// <summary>The exception reply to the request <paramref name="requestId"/>.</summary>
        protected static Alachisoft.NCache.Common.Protobuf.Response ExceptionPacket(Exception exception, string requestId)
        {
            long id;
            long.TryParse(requestId, out id);
            return new Alachisoft.NCache.Common.Protobuf.Response
            {
                responseType = Alachisoft.NCache.Common.Protobuf.Response.Type.EXCEPTION,
                requestId = id,
                exception = ResponseHelper.ToProtobuf(exception)
            };
        }

        /// <summary>What the client is told when its command could not be read.</summary>
        protected static string ParsingExceptionMessage(Exception exception)
        {
            return "The command could not be parsed: " + exception.Message;
        }

        public abstract void ExecuteCommand(ClientManager clientManager, Alachisoft.NCache.Common.Protobuf.Command command);

        public virtual string GetCommandParameters(out string commandName)
        {
            commandName = GetType().Name;
            return string.Empty;
        }
    }
}

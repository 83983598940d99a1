using System.Collections.Generic;

namespace Alachisoft.NCache.SocketServer.Command
{
    /// <summary>
    /// A handler of one client command: <see cref="ExecuteCommand"/> runs it and leaves the framed
    /// replies in <see cref="SerializedResponsePackets"/>, which the client manager sends.
    /// </summary>
    internal abstract class CommandBase
    {
        protected IList<byte[]> _serializedResponsePackets = new List<byte[]>();

        /// <summary>The view id of clients older than version 1, which send none: the operation is not tied to a view of the cluster.</summary>
        protected const string forcedViewId = "-1";

        public IList<byte[]> SerializedResponsePackets
        {
            get { return _serializedResponsePackets; }
        }

        public abstract void ExecuteCommand(ClientManager clientManager, Alachisoft.NCache.Common.Protobuf.Command command);

        public virtual string GetCommandParameters(out string commandName)
        {
            commandName = GetType().Name;
            return string.Empty;
        }
    }
}

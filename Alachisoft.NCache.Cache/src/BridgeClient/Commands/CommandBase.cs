using Alachisoft.NCache.Common.Util;

namespace Alachisoft.NCache.BridgeClient.Commands
{
    /// <summary>
    /// A command the broker sends its bridge: framed as the client protocol's commands are (a
    /// <see cref="Common.Protobuf.Command"/> with its <c>bridgeCommand</c>), under the request id
    /// the reply comes back with.
    /// </summary>
    internal abstract class CommandBase
    {
        internal long RequestId = -1;
        internal string _bridgeId;
        internal bool isAsync;
        internal bool asyncCallbackSpecified;

        private byte[] _bytes;

        /// <summary>The reply; set by the broker when it comes, or as a reset when the connection is lost.</summary>
        internal CommandResponse Response { get; set; }

        internal abstract string CommandName { get; }

        protected abstract Common.Protobuf.Command.Type CommandType { get; }

        /// <summary>What the command carries besides its type and request id.</summary>
        protected virtual void Fill(Common.Protobuf.BridgeCommand command)
        {
        }

        internal byte[] ToByte()
        {
            if (_bytes == null)
            {
                Common.Protobuf.BridgeCommand bridgeCommand = new Common.Protobuf.BridgeCommand { bridgeId = _bridgeId };
                Fill(bridgeCommand);
                _bytes = ResponseHelper.Frame(new Common.Protobuf.Command
                {
                    type = CommandType,
                    requestID = RequestId,
                    bridgeCommand = bridgeCommand
                });
            }
            return _bytes;
        }

        /// <summary>Drops the serialized form, so a resend carries the new request id.</summary>
        internal void ResetBytes()
        {
            _bytes = null;
        }
    }
}

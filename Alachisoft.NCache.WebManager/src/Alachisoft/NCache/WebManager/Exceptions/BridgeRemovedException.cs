/*
 * Message names the bridge and config ids when they are non-blank. With only config id "c1" it
 * reads "Requested bridge 'c1' has been removed from all its nodes." and the arrow appears only
 * when both are present.
 */
namespace Alachisoft.NCache.WebManager.Exceptions
{
   public class BridgeRemovedException : WebManagerExceptionBase
    {
        readonly string _bridgeId;
        readonly string _configId;
        public override sealed string Message
        {
            get
            {
                var message = "Requested bridge";
                message = PadSpecialWord(message, _bridgeId, _configId);
                message += " has been removed from all its nodes.";
                return message;
            }
        }
        public BridgeRemovedException(string bridgeId = null, string configId = null, System.Exception innerException = null) : base(innerException)
        {
            _bridgeId = bridgeId;
            _configId = configId;
        }
    }
}

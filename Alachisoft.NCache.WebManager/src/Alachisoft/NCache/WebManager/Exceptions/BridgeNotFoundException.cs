/*
 * Builds its message from the bridge and config ids, leaving out blank ones. For example, "b1" and
 * "c1" give "Requested bridge 'b1' -> 'c1' could not be found in this session."
 */
namespace Alachisoft.NCache.WebManager.Exceptions
{
  public  class BridgeNotFoundException : WebManagerExceptionBase
    {
        readonly string _bridgeId;
        readonly string _configId;
        public override sealed string Message
        {
            get
            {
                var message = "Requested bridge";
                message = PadSpecialWord(message, _bridgeId, _configId);
                message += " could not be found in this session.";
                return message;
            }
        }
        public BridgeNotFoundException(string bridgeId = null, string configId = null,System.Exception innerException=null) : base(innerException)
        {
            _bridgeId = bridgeId;
            _configId = configId;
        }
    }
}

/*
 * Wraps an existing Java ResolutionAction object and reads its numeric code through the Java
 * value() method, resolved once in the static constructor.
 */
using Alachisoft.NCache.JNIBridge.Net;

namespace Alachisoft.NCache.JNIBridge.JavaWrappers.Bridge
{
    internal class JResolutionAction : JObject
    {
        private static readonly JClass _resolutionAction;
        private static readonly JConstructor _ctr;
        private static readonly JMethod _value;

        static JResolutionAction()
        {
            _resolutionAction = JClass.ForName("com/alachisoft/ncache/runtime/bridge/ResolutionAction");

            _value = _resolutionAction.GetMethod("value", "()I");
        }

        public JResolutionAction(JObject other)
            : base(other)
        {
        }

        /// <summary>
        /// Returns the int that JBridgeConflictResolver's result mapping ultimately casts to the
        /// .NET ResolutionAction.
        /// </summary>
        public int value()
        {
            return _value.CallInt(this);
        }
    }
}

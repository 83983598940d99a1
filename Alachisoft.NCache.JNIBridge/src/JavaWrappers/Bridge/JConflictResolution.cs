using Alachisoft.NCache.JNIBridge.Net;

namespace Alachisoft.NCache.JNIBridge.JavaWrappers.Bridge
{
    /// <summary>
    /// Wraps the Java ConflictResolution a Java conflict resolver returns.
    /// </summary>
    internal class JConflictResolution : JObject
    {
        private static readonly JClass _conflictResolution = JClass.ForName("com/alachisoft/ncache/runtime/bridge/ConflictResolution");
        private static readonly JMethod _getResolutionAction = _conflictResolution.GetMethod("getResolutionAction", "()Lcom/alachisoft/ncache/runtime/bridge/ResolutionAction;");

        public JConflictResolution(JObject other) : base(other)
        {
        }

        /// <summary>
        /// The code of the Java ResolutionAction (its value()).
        /// </summary>
        public int getResolutionAction()
        {
            return new JResolutionAction(_getResolutionAction.CallObject(this)).value();
        }
    }
}

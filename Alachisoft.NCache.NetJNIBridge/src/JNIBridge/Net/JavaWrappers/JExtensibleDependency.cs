/*
 * Resolves the Java hasChanged and initialize methods once, as static handles. Each call runs on
 * the wrapped object and passes its boolean result straight back.
 */
namespace Alachisoft.NCache.JNIBridge.Net.JavaWrappers
{
    /// <summary>
    /// Wraps a user's Java ExtensibleDependency, which tells whether the item it guards has
    /// changed.
    /// </summary>
    public class JExtensibleDependency : JObject
    {
        private static readonly JClass _extensibleDependency = JClass.ForName("com/alachisoft/ncache/runtime/dependencies/ExtensibleDependency");
        /// <summary>
        /// Both signatures are "()Z", meaning no arguments and a boolean result, so CallBoolean is
        /// the matching call.
        /// </summary>
        private static readonly JMethod _hasChanged = _extensibleDependency.GetMethod("hasChanged", "()Z");
        private static readonly JMethod _initialize = _extensibleDependency.GetMethod("initialize", "()Z");

        public JExtensibleDependency()
        {
        }

        public JExtensibleDependency(JObject other) : base(other)
        {
        }

        public bool HasChanged()
        {
            return _hasChanged.CallBoolean(this);
        }

        public bool Initialize()
        {
            return _initialize.CallBoolean(this);
        }
    }
}

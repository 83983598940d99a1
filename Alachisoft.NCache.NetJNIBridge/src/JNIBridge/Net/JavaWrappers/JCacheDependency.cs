/*
 * Binds the Java getDependencies method once, when the type is first used, and calls it on the
 * wrapped object. The java.util.List it returns comes back as a JList.
 */
namespace Alachisoft.NCache.JNIBridge.Net.JavaWrappers
{
    /// <summary>
    /// Wraps a Java CacheDependency of any kind; an aggregate lists its parts.
    /// </summary>
    public class JCacheDependency : JObject
    {
        private static readonly JClass _cacheDependency = JClass.ForName("com/alachisoft/ncache/runtime/dependencies/CacheDependency");
        private static readonly JMethod _getDependencies = _cacheDependency.GetMethod("getDependencies", "()Ljava/util/List;");

        public JCacheDependency(JObject other) : base(other)
        {
        }

        public JList GetDependencies()
        {
            JObject dependencies = _getDependencies.CallObject(this);
            // A Java null list stays null rather than being wrapped.
            return dependencies == null ? null : new JList(dependencies);
        }
    }
}

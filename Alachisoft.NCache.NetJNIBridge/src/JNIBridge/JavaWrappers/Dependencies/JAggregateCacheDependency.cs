/*
 * Looks up the Java AggregateCacheDependency class, its no-argument constructor and its
 * addDependencies(List) method once, in the static constructor, so every instance can either
 * create a new Java object or wrap an existing one and pass it lists of dependencies.
 */
using Alachisoft.NCache.JNIBridge.Net;
using Alachisoft.NCache.JNIBridge.JavaWrappers.Dependencies;
using Alachisoft.NCache.NetJNIBridge.Net;

namespace Alachisoft.NCache.JNIBridge.JavaWrappers.Dependencies
{ 
    /// <summary>
    /// Wraps the Java AggregateCacheDependency, which groups several dependencies into one.
    /// </summary>
    class JAggregateCacheDependency : JObject
    {
        static readonly JClass _aggregateDependency;
        static readonly JConstructor _ctr;
        static readonly JMethod _addDependencies;

        static JAggregateCacheDependency()
        {
            _aggregateDependency = JClass.ForName("com/alachisoft/ncache/runtime/dependencies/AggregateCacheDependency");

            _ctr = _aggregateDependency.GetConstructor();
            // The signature must match the Java method exactly: it takes a java.util.List and
            // returns void, which is why callers pass a JArrayList.
            _addDependencies = _aggregateDependency.GetMethod("addDependencies", "(Ljava/util/List;)V");
        }

        public JAggregateCacheDependency()
            : base(_ctr)
        {
        }

        /// <summary>
        /// Wraps an existing Java object instead of creating a new one through the constructor.
        /// </summary>
        public JAggregateCacheDependency(JObject other) : base(other) { }

        /// <summary>
        /// A null list is ignored, so nothing is added.
        /// </summary>
        public void AddDependencies(JArrayList dependencies)
        {
            if (dependencies != null)
                _addDependencies.CallVoid(this, dependencies);
        }
    }
}

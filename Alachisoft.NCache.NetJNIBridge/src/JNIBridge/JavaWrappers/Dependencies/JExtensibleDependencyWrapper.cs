using System;
using Alachisoft.NCache.JNIBridge.Net;
using Alachisoft.NCache.JNIBridge.Net.JavaWrappers;
using Alachisoft.NCache.Runtime;
using Alachisoft.NCache.Runtime.Dependencies;



namespace Alachisoft.NCache.JNIBridge.JavaWrappers.Dependencies
{
    /// <summary>
    /// Represents a dependency whose behavior can be extended through external means.
    /// </summary>
    [Serializable]
    public class JExtensibleDependencyWrapper : ExtensibleDependency
    {
        /// <summary>
        /// Every member forwards to this Java-backed dependency. Because the class is marked
        /// [Serializable], this field is serialized along with it.
        /// </summary>
        JExtensibleDependency _jExtensibleDependency;

        public JExtensibleDependencyWrapper(JExtensibleDependency jExtensibleDependency)
        {
            this._jExtensibleDependency = jExtensibleDependency;
        }

        /// <summary>
        /// This method is used to check whether the dependency has changed, redundent call on 
        /// dependency indexer will also use this method for checking dependency redundency, 
        /// if user has once remove the dependency.
        /// </summary>
        public override bool HasChanged
        {
            // Each read makes a call into Java, so repeated reads may give different results.
            get
            {
                return _jExtensibleDependency.HasChanged();
            }
        }

        /// <summary>
        /// This method is called when the dependency is about to start watching. This is the place 
        /// to perform any kind of start procedures, if any.
        /// </summary>
        public override bool Initialize()
        {
            return _jExtensibleDependency.Initialize();
        }
    }
}

/*
 * Adapts a Java bulk extensible dependency to the .NET BulkExtensibleDependency base, so the cache
 * can evaluate it like a .NET dependency. HasChanged and Initialize forward to the wrapped Java
 * object. EvaluateBulk gathers the Java objects of a batch of wrappers into one Java list and
 * hands it to a single Java evaluateBulk call.
 */
using System.Collections.Generic;
using Alachisoft.NCache.NetJNIBridge.Net;
using Alachisoft.NCache.Runtime.Dependencies;
using Alachisoft.NCache.JNIBridge.Net.JavaWrappers;

namespace Alachisoft.NCache.NetJNIBridge.JavaWrappers.Dependencies
{
    /// <summary>
    /// Class to provide wrapper over java bulk extensible depedncy
    /// </summary>
    public class JBulkDependencyWrapper : BulkExtensibleDependency
    {
        /// <summary>
        /// Set once by the constructor; every member below forwards to this Java object.
        /// </summary>
        private JExtensibleDependency _jBulkExtensibleDependency = null;

        public JBulkDependencyWrapper(JExtensibleDependency jBulkExtensibleDependency)
        {
            _jBulkExtensibleDependency = jBulkExtensibleDependency;
        }

        public override void EvaluateBulk(IEnumerable<BulkExtensibleDependency> bulkExtensibleDependency)
        {
            var arrayList = new JArrayList();

            // Every item must be a JBulkDependencyWrapper or the cast throws InvalidCastException;
            // the Java list keeps the enumeration order.
            foreach (JBulkDependencyWrapper item in bulkExtensibleDependency)
            {
                arrayList.Add(item._jBulkExtensibleDependency);
            }

            (_jBulkExtensibleDependency as JBulkExtensibleDependency).EvaluateBulk(arrayList);
        }

        public override bool HasChanged
        {
            get
            {
                // Each read makes a fresh JNI call, so the value is not cached on the .NET side.
                return _jBulkExtensibleDependency.HasChanged();
            }
        }

        public override bool Initialize()
        {
            return _jBulkExtensibleDependency.Initialize();
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Alachisoft.NCache.Module.Lucene.Helper
{
    /// <summary>
    /// Rewrites type and assembly names from the plain Lucene.Net assemblies to their
    /// DistributedLucene.Net counterparts while deserializing, so payloads produced against the
    /// plain library bind to distributed types.
    /// </summary>
    public class ActualToDistributedBinder : SerializationBinder
    {
        /// <summary>
        /// Keyed by the name pair as it arrived, before rewriting, so repeat lookups skip the
        /// string work and assembly search.
        /// </summary>
        Dictionary<string, Type> _cachedTypes = new Dictionary<string, Type>();

        /// <summary>
        /// Returns null when the rewritten assembly holds no such type; a failed load throws from
        /// AppDomain.Load instead.
        /// </summary>
        public override Type BindToType(string assemblyName, string typeName)
        {
            Type resolvedType = null;

            var key = typeName + "$" + assemblyName;
            // The read takes the same lock as the Add, so it does not race with another thread on
            // the same binder.
            bool found;
            lock (this)
            {
                found = _cachedTypes.TryGetValue(key, out resolvedType);
            }
            if (found == false)
            {
                // The trailing comma limits the type-name rewrite to assembly references inside
                // generic arguments and leaves namespaces such as Lucene.Net.Index untouched.
                typeName = typeName.Replace("Lucene.Net,", "DistributedLucene.Net,");
                // Without a comma here, every "Lucene.Net" in the assembly name is replaced.
                assemblyName = assemblyName.Replace("Lucene.Net", "DistributedLucene.Net");

                //This check has been added because some cases arrived where typename contained System.Private.CoreLib along with AssemblyName and GetType(typename) was returning null
                //Example:
                //typename: System.Private.CoreLib, System.Int32, Lucene.Net, Version=4.8.0.0, Culture=neutral, PublicKeyToken=null
                if (typeName.Contains("System.Private.CoreLib"))
                {
                    if (typeName.Contains("Version=4.0.0.0"))
                        typeName = typeName.Replace("System.Private.CoreLib, Version=4.0.0.0, Culture=neutral, PublicKeyToken=7cec85d7bea7798e", assemblyName);

                    else if (typeName.Contains("Version=6.0.0.0"))
                        typeName = typeName.Replace("System.Private.CoreLib, Version=6.0.0.0, Culture=neutral, PublicKeyToken=7cec85d7bea7798e", assemblyName);
                }
                // A match needs the full display name, version and token included, to equal the
                // rewritten name exactly.
                var ass = AppDomain.CurrentDomain.GetAssemblies().Where(a => a.FullName.Equals(assemblyName)).FirstOrDefault();
                if (ass == null)
                {
                    // Loads the assembly by name when it is not yet in the domain.
                    ass = AppDomain.CurrentDomain.Load(assemblyName);
                }
                resolvedType = ass.GetType(typeName);
                // The write is guarded as well; a null result is never cached, so an unresolved name
                // is retried on every call.
                lock (this)
                {
                    if (resolvedType != null && !_cachedTypes.ContainsKey(key))
                        _cachedTypes.Add(key, resolvedType);
                }
            }

            return resolvedType;
        }
    }
}

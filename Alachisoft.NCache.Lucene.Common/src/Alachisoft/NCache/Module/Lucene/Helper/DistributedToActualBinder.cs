/*
 * Maps serialized type names back from their distributed form by removing every "Distributed"
 * substring from both the type name and the assembly name. It then resolves the type from an
 * assembly that is already loaded, or from one it loads. Successful results are kept in a
 * dictionary, keyed on the names as received, and all access to it is under a lock on the binder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Alachisoft.NCache.Module.Lucene.Helper
{
    public class DistributedToActualBinder : SerializationBinder
    {
        Dictionary<string, Type> _cachedTypes = new Dictionary<string, Type>();

        public override Type BindToType(string assemblyName, string typeName)
        {
            Type resolvedType = null;

            // The key is built before any rewriting, so a pair of names that arrives again hits
            // the dictionary and skips the string work.
            var key = typeName + "$" + assemblyName;
            bool found;
            lock (this)
            {
                found = _cachedTypes.TryGetValue(key, out resolvedType);
            }
            if (found == false)
            {
                // Replace removes every occurrence, so "DistributedLucene.Net" becomes
                // "Lucene.Net".
                typeName = typeName.Replace("Distributed", "");
                assemblyName = assemblyName.Replace("Distributed", "");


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
                // Only an exact full-name match counts. If no loaded assembly matches, Load is
                // given the rewritten name and throws when that assembly cannot be found.
                var ass = AppDomain.CurrentDomain.GetAssemblies().Where(a => a.FullName.Equals(assemblyName)).FirstOrDefault();
                if (ass == null)
                {
                    ass = AppDomain.CurrentDomain.Load(assemblyName);
                }
                // GetType returns null for a name the assembly does not define, and a null result
                // is not cached, so the same name is retried on the next call.
                resolvedType = ass.GetType(typeName);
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

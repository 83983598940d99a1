using System;
using System.Collections;
using System.IO;
using System.Linq;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.AssemblyBrowser;
using Alachisoft.NCache.Config.Dom;

namespace Alachisoft.NCache.Automation.Util
{
    /// <summary>What the provider cmdlets share: reading a provider's assembly and its parameters.</summary>
    public static partial class ToolsUtil
    {
        /// <summary>
        /// Checks that the class of the provider file implements the interface of its job (read-through,
        /// write-through, startup loader or custom dependency) and sets the loaded assembly; a ".jar"
        /// is a Java provider, taken as it is where the node has Java. Throws, saying why, otherwise.
        /// </summary>
        public static bool ExtractAssembly(InstallationTypeProvider provider, string assemblyPath, bool readThru, bool writeThru, bool startupLoader, bool customDependency, string className, ref bool isJava, ref AssemblyDef asm)
        {
            isJava = string.Equals(Path.GetExtension(assemblyPath), ".jar", StringComparison.OrdinalIgnoreCase);
            if (isJava)
            {
                if (provider != null && !provider.IsJavaInstallation)
                    throw new Exception("Error: Java providers are not supported on this server.");
                return true;
            }

            string implementation = readThru ? "Alachisoft.NCache.Runtime.DatasourceProviders.IReadThruProvider"
                : writeThru ? "Alachisoft.NCache.Runtime.DatasourceProviders.IWriteThruProvider"
                : startupLoader ? "Alachisoft.NCache.Runtime.CacheLoader.ICacheLoader"
                : customDependency ? "ICustomDependencyProvider" : null;
            try
            {
                asm = AssemblyDef.LoadFrom(assemblyPath);
            }
            catch (Exception e)
            {
                throw new Exception(string.Format("Could not load assembly \"{0}\". {1}", assemblyPath, e.Message));
            }
            TypeDef type = asm.GetType(className);
            if (type == null)
                throw new Exception("Error: Class '" + className + "' was not found in assembly \"" + assemblyPath + "\".");
            if (implementation != null && !type.GetInterfaceNames().Any(name => name.EndsWith(implementation, StringComparison.Ordinal)))
                throw new Exception("Error: Class '" + className + "' does not implement " + implementation + ".");
            return true;
        }

        /// <summary>"key1=value1$key2=value2" as a table; only the first '=' of a pair splits it.</summary>
        public static Hashtable GetParams(string param)
        {
            Hashtable table = new Hashtable();
            foreach (string pair in param.Split('$'))
            {
                string[] keyValue = pair.Split(new char[] { '=' }, 2);
                table.Add(keyValue[0], keyValue[1]);
            }
            return table;
        }

        /// <summary>The table's pairs as the provider parameters of the configuration.</summary>
        public static Parameter[] GetProviderParams(Hashtable pParams)
        {
            return pParams.Cast<DictionaryEntry>().Select(entry => new Parameter { Name = (string)entry.Key, ParamValue = (string)entry.Value }).ToArray();
        }
    }
}

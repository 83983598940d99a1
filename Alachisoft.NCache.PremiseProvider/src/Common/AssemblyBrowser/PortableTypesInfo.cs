/*
 * Pairs a Java class, its assembly name and fields with the matching .NET type and assembly
 * records; it holds data only, with no behavior.
 */
using Alachisoft.NCache.JNIBridge.Net;
using System.Collections.Generic;
using System.Reflection;

namespace Alachisoft.NCache.Common.AssemblyBrowser
{
    public class PortableTypesInfo
    {
        public string JavaClassName { get; set; }

        public string JavaAssemblyName { get; set; }

        public List<JField> JavaClassFields { get; set; }

        public TypeInfo DotNetTypeInfo { get; set; }

        public AssemblyInfo DotNetAssemblyInfo { get; set; }
    }
}

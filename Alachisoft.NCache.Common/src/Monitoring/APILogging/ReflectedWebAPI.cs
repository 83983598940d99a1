using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;

namespace Alachisoft.NCache.Common.Monitoring.APILogging
{
    /// <summary>
    /// The client API as the API log names it: its public classes, their methods and each
    /// method's overloads (numbered from 1 in the order the assembly declares them) with their
    /// parameters. Read from the metadata of the client assembly beside the program or in the
    /// install's service folder, without loading it, so a monitor of another runtime reads it too.
    /// </summary>
    public class ReflectedWebAPI
    {
        public const string ClientAssemblyName = "Alachisoft.NCache.Client.dll";

        /// <summary>The client assembly's version; null until <see cref="Initialize"/> found it.</summary>
        public string AssemblyVersion { get; private set; }

        /// <summary>Class full name → method name → overloads; empty when no client assembly is found.</summary>
        public IDictionary<string, IDictionary<string, List<OverloadInfo>>> Initialize()
        {
            IDictionary<string, IDictionary<string, List<OverloadInfo>>> classes = new Dictionary<string, IDictionary<string, List<OverloadInfo>>>();
            string file = FindClientAssembly();
            if (file == null)
                return classes;

            using (FileStream stream = File.OpenRead(file))
            using (PEReader pe = new PEReader(stream))
            {
                MetadataReader reader = pe.GetMetadataReader();
                AssemblyVersion = reader.GetAssemblyDefinition().Version.ToString();
                foreach (TypeDefinitionHandle typeHandle in reader.TypeDefinitions)
                {
                    TypeDefinition type = reader.GetTypeDefinition(typeHandle);
                    if ((type.Attributes & TypeAttributes.VisibilityMask) != TypeAttributes.Public)
                        continue;
                    string className = reader.GetString(type.Namespace) + "." + reader.GetString(type.Name);
                    Dictionary<string, List<OverloadInfo>> methods = new Dictionary<string, List<OverloadInfo>>();
                    foreach (MethodDefinitionHandle methodHandle in type.GetMethods())
                    {
                        MethodDefinition method = reader.GetMethodDefinition(methodHandle);
                        if ((method.Attributes & MethodAttributes.MemberAccessMask) != MethodAttributes.Public || (method.Attributes & MethodAttributes.SpecialName) != 0)
                            continue;
                        string name = reader.GetString(method.Name);
                        List<OverloadInfo> overloads;
                        if (!methods.TryGetValue(name, out overloads))
                            methods[name] = overloads = new List<OverloadInfo>();
                        OverloadInfo overload = new OverloadInfo { OverLoad = overloads.Count + 1 };
                        foreach (ParameterHandle parameterHandle in method.GetParameters())
                        {
                            Parameter parameter = reader.GetParameter(parameterHandle);
                            if (parameter.SequenceNumber > 0)
                                overload.MethodParameters.Add(new Parameters { Name = reader.GetString(parameter.Name), Position = parameter.SequenceNumber });
                        }
                        overloads.Add(overload);
                    }
                    if (methods.Count > 0)
                        classes[className] = methods;
                }
            }
            return classes;
        }

        private static string FindClientAssembly()
        {
            foreach (string dir in new[] { AppDomain.CurrentDomain.BaseDirectory, Path.Combine(AppUtil.InstallDir, "bin", "service") })
            {
                string file = Path.Combine(dir, ClientAssemblyName);
                if (File.Exists(file))
                    return file;
            }
            return null;
        }
    }

    /// <summary>One overload of a client API method.</summary>
    public class OverloadInfo
    {
        public int OverLoad { get; set; }

        public List<Parameters> MethodParameters { get; } = new List<Parameters>();
    }

    /// <summary>One parameter of an overload.</summary>
    public class Parameters
    {
        public string Name { get; set; }

        /// <summary>Its place in the parameter list, from 1.</summary>
        public int Position { get; set; }
    }
}

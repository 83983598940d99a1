using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;

namespace Alachisoft.NCache.Common.AssemblyBrowser
{
    /// <summary>
    /// An uploaded assembly read for its types: loaded into a context of its own that can be
    /// unloaded, so the upload is never bound to the web manager's own assemblies.
    /// </summary>
    public class AssemblyDef
    {
        private readonly Assembly _assembly;

        private AssemblyDef(Assembly assembly)
        {
            _assembly = assembly;
        }

        public string FullName => _assembly.FullName;

        public static AssemblyDef LoadFrom(string path)
        {
            using (FileStream stream = File.OpenRead(path))
                return LoadFromStream(stream);
        }

        public static AssemblyDef LoadFromStream(Stream stream)
        {
            return new AssemblyDef(new AssemblyLoadContext(null, isCollectible: true).LoadFromStream(stream));
        }

        /// <summary>The named type of the assembly; null when it has none of that name.</summary>
        public TypeDef GetType(string fullName)
        {
            Type type = _assembly.GetType(fullName);
            return type == null ? null : new TypeDef(type);
        }

        /// <summary>The types of the assembly; those whose dependencies cannot be loaded are left out.</summary>
        public TypeDef[] GetTypes()
        {
            Type[] types;
            try
            {
                types = _assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                types = e.Types;
            }
            return types.Where(t => t != null).Select(t => new TypeDef(t)).ToArray();
        }
    }

    /// <summary>A type of an assembly read by <see cref="AssemblyDef"/>.</summary>
    public class TypeDef
    {
        private readonly Type _type;

        public TypeDef(Type type)
        {
            _type = type;
        }

        public string FullName => _type.FullName;

        public bool IsClass => _type.IsClass;

        /// <summary>The full names of the interfaces the type implements.</summary>
        public string[] GetInterfaceNames()
        {
            return _type.GetInterfaces().Select(i => i.FullName ?? i.Name).ToArray();
        }
    }
}

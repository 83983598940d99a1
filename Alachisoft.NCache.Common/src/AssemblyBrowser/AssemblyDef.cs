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
    public class TypeDef : IComparable<TypeDef>
    {
        private readonly Type _type;

        public TypeDef(Type type)
        {
            _type = type;
        }

        /// <summary>A constructed generic type is named with its arguments in angle brackets ("System.Nullable`1&lt;System.Int32&gt;").</summary>
        public string FullName => _type.IsGenericType && !_type.IsGenericTypeDefinition
            ? _type.GetGenericTypeDefinition().FullName + "<" + string.Join(",", GetGenericArguments().Select(t => t.FullName)) + ">"
            : _type.FullName;

        public bool IsClass => _type.IsClass;

        public string Name => _type.Name;

        /// <summary>Empty for a type outside any namespace.</summary>
        public string Namespace => _type.Namespace ?? string.Empty;

        public bool IsGenericType => _type.IsGenericType;

        public bool IsPrimitive => _type.IsPrimitive;

        public string AssemblyFullName => _type.Assembly.FullName;

        /// <summary>Null for a type with no base type.</summary>
        public TypeDef BaseType => _type.BaseType == null ? null : new TypeDef(_type.BaseType);

        public System.Collections.Generic.List<TypeDef> GetGenericArguments()
        {
            return _type.GetGenericArguments().Select(t => new TypeDef(t)).ToList();
        }

        /// <summary>The instance fields the type itself declares, public or not.</summary>
        public FieldDef[] GetFields()
        {
            return _type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                .Select(f => new FieldDef(f.Name, new TypeDef(f.FieldType))).ToArray();
        }

        public PropertyDef[] GetProperties()
        {
            return _type.GetProperties().Select(p => new PropertyDef(p.Name, new TypeDef(p.PropertyType))).ToArray();
        }

        /// <summary>The first constructor argument of the named attribute on the type, or else on its assembly; null when neither has it.</summary>
        public object GetCustomAttributeValue(string attributeFullName)
        {
            foreach (CustomAttributeData attribute in _type.GetCustomAttributesData().Concat(_type.Assembly.GetCustomAttributesData()))
                if (attribute.AttributeType.FullName == attributeFullName && attribute.ConstructorArguments.Count > 0)
                    return attribute.ConstructorArguments[0].Value;
            return null;
        }

        /// <summary>By full name.</summary>
        public int CompareTo(TypeDef other)
        {
            return string.CompareOrdinal(FullName, other?.FullName);
        }

        /// <summary>The full names of the interfaces the type implements.</summary>
        public string[] GetInterfaceNames()
        {
            return _type.GetInterfaces().Select(i => i.FullName ?? i.Name).ToArray();
        }
    }

    /// <summary>A field of a <see cref="TypeDef"/>.</summary>
    public class FieldDef
    {
        public FieldDef(string name, TypeDef fieldType)
        {
            Name = name;
            FieldType = fieldType;
        }

        public string Name { get; }

        /// <summary>Its type's full name and its own ("System.Int32 count").</summary>
        public string FullName => FieldType.FullName + " " + Name;

        public TypeDef FieldType { get; }
    }

    /// <summary>A property of a <see cref="TypeDef"/>.</summary>
    public class PropertyDef
    {
        public PropertyDef(string name, TypeDef propertyType)
        {
            Name = name;
            PropertyType = propertyType;
        }

        public string Name { get; }

        public TypeDef PropertyType { get; }
    }
}

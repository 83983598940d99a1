/*
 * Maps .NET types onto NRBF wire categories and supplies the reflection steps used to write
 * objects and rebuild them. GetBinaryType sorts a type into string, a mapped primitive, object, a
 * typed array of those, a system class from the core library or Uri's assembly, or a user class.
 * GetSerializableMembers fixes the field order for a class, the name helpers produce the type and
 * assembly strings recorded for it, and CreateUninitializedObject with SetField rebuild an
 * instance without running its constructor, turning strings back into Type values for Type-typed
 * fields.
 */
using Alachisoft.NCache.Serialization.Formatters.Wire;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;


namespace Alachisoft.NCache.Serialization.Formatters
{
    internal static class TypeHelpers
    {
        private const BindingFlags AllInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        // Mapping between .NET type and NRBF primitive.
        private static readonly Dictionary<Type, PrimitiveType> s_primitiveMap = new Dictionary<Type, PrimitiveType>
        {
            [typeof(bool)]           = PrimitiveType.Boolean,
            [typeof(byte)]           = PrimitiveType.Byte,
            [typeof(sbyte)]          = PrimitiveType.SByte,
            [typeof(short)]          = PrimitiveType.Int16,
            [typeof(ushort)]         = PrimitiveType.UInt16,
            [typeof(int)]            = PrimitiveType.Int32,
            [typeof(uint)]           = PrimitiveType.UInt32,
            [typeof(long)]           = PrimitiveType.Int64,
            [typeof(ulong)]          = PrimitiveType.UInt64,
            [typeof(float)]          = PrimitiveType.Single,
            [typeof(double)]         = PrimitiveType.Double,
            [typeof(char)]           = PrimitiveType.Char,
            [typeof(decimal)]        = PrimitiveType.Decimal,
            [typeof(TimeSpan)]       = PrimitiveType.TimeSpan,
            [typeof(DateTime)]       = PrimitiveType.DateTime,
            [typeof(string)]         = PrimitiveType.String,
        };
        /// <summary>
        /// Mirrors the map's keys, so IsPrimitive is true for string, decimal, TimeSpan and
        /// DateTime as well, unlike Type.IsPrimitive.
        /// </summary>
        private static readonly HashSet<Type> s_primitiveSet = new HashSet<Type>(s_primitiveMap.Keys);

        internal static bool IsPrimitive(Type t) => s_primitiveSet.Contains(t);
        internal static bool IsString(Type t) => t == typeof(string);
        internal static bool TryGetPrimitiveType(Type t, out PrimitiveType pt) => s_primitiveMap.TryGetValue(t, out pt);
        /// <summary>
        /// A type counts as a system type only if it lives in the assembly defining object or the
        /// one defining Uri.
        /// </summary>
        internal static bool IsSystemType(Type t) => t.Assembly == typeof(object).Assembly || t.Assembly == typeof(Uri).Assembly;
        internal static bool IsSerializable(Type t) => t.IsSerializable;


        /// <summary>
        /// Order matters: string is checked before the primitive map, which also contains it, and
        /// object before IsSystemType, which would otherwise claim it. typeInfo is a PrimitiveType,
        /// a full-name string, the Type itself, or null, depending on the result. Example:
        /// typeof(int[]) gives PrimitiveArray with Int32, typeof(Guid) gives SystemClass with
        /// "System.Guid".
        /// </summary>
        internal static BinaryType GetBinaryType(Type t, out object? typeInfo)
        {
            if (IsString(t)) { typeInfo = null; return BinaryType.String; }
            if (TryGetPrimitiveType(t, out var pt)) { typeInfo = pt; return BinaryType.Primitive; }
            if (t == typeof(object)) { typeInfo = null; return BinaryType.Object; }

            // Arrays of other element types fall through to the system-class or class checks
            // below.
            if (t.IsArray)
            {
                var elem = t.GetElementType()!;
                if (elem == typeof(object)) { typeInfo = null; return BinaryType.ObjectArray; }
                if (elem == typeof(string)) { typeInfo = null; return BinaryType.StringArray; }
                if (TryGetPrimitiveType(elem, out var at)) { typeInfo = at; return BinaryType.PrimitiveArray; }
            }

            // Types from Microsoft assemblies that aren't user-defined.
            if (IsSystemType(t)) { typeInfo = t.FullName; return BinaryType.SystemClass; }

            // User classes carry the Type itself rather than a name.
            typeInfo = t;
            return BinaryType.Class;
        }

        /// <summary>
        /// ISerializable types return no members, since they provide their own data through
        /// GetObjectData.
        /// </summary>
        internal static MemberInfo[] GetSerializableMembers(Type type)
        {
            if (typeof(ISerializable).IsAssignableFrom(type))
                return Array.Empty<MemberInfo>();

            const BindingFlags DeclaredInstance = BindingFlags.DeclaredOnly | AllInstance;

            var list = new List<(int level, string name, FieldInfo fi)>();

            Type? t = type;
            int level = 0;
            var chain = new List<Type>();
            // Walks from the type up to, but excluding, object; the reverse puts the most basic
            // class first so it gets level 0.
            while (t != null && t != typeof(object)) { chain.Add(t); t = t.BaseType; }
            chain.Reverse();
            foreach (var ct in chain)
            {
                foreach (var fi in ct.GetFields(DeclaredInstance))
                {
                    // Fields marked NonSerialized are left out.
                    if (fi.IsNotSerialized) continue;
                    list.Add((level, fi.Name, fi));
                }
                level++;
            }
            // Sorting by level then ordinal name gives a fixed order independent of reflection's
            // field order. Example: with B : A, A declaring y and x and B declaring a, the order
            // is A.x, A.y, B.a; a private field name repeated in base and derived classes stays as
            // two entries because their levels differ.
            list.Sort((a, b) => {
                int cmp = a.level.CompareTo(b.level);
                return cmp != 0 ? cmp : string.Compare(a.name, b.name, StringComparison.Ordinal);
            });

            return list.Select(r => (MemberInfo)r.fi).ToArray();
        }

        internal static string GetTypeName(Type t)
        {
            var forwarded = t.GetCustomAttribute<TypeForwardedFromAttribute>();
            // FullName is null for generic parameters, so Name is used then.
            return (forwarded != null) ? (t.FullName ?? t.Name) : (t.FullName ?? t.Name);
        }

        internal static string GetAssemblyName(Type t)
        {
            var forwarded = t.GetCustomAttribute<TypeForwardedFromAttribute>();
            // With TypeForwardedFrom present, the assembly the type was forwarded from is recorded
            // instead of the one it now lives in.
            if (forwarded != null && forwarded.AssemblyFullName.Split(',').Length > 0)
                return forwarded.AssemblyFullName;
            // Falls back from the assembly's full name to its simple name, then to an empty
            // string.
            return t.Assembly.FullName ?? t.Assembly.GetName().Name ?? string.Empty;
        }

        internal static object CreateUninitializedObject(Type type)
            => FormatterServices.GetUninitializedObject(type);

        /// <summary>
        /// Only a Type-typed field receiving a string is converted; any other value, including null
        /// or an actual Type, is assigned unchanged.
        /// </summary>
        internal static void SetField(object obj, FieldInfo fi, object? value)
        {
            // Handle Type fields like _returnType 
            // which get deserialized as RuntimeType.
            if (fi.FieldType == typeof(Type))
            {
                if (value is string s)
                {
                    if (s.StartsWith("RuntimeType:", StringComparison.Ordinal))
                        s = s.Substring("RuntimeType:".Length);
                    // Type.GetType with throwOnError false returns null when the name cannot be
                    // resolved.
                    var asmQualified = Type.GetType(s, throwOnError: false); // try with assembly name
                    if (asmQualified == null) // Fall back to plain name search across loaded assemblies
                    {
                        var simple = s.Split(',')[0].Trim();
                        foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                        {
                            try
                            {
                                // Tries an exact full-name lookup first, then scans every type for
                                // a matching full or short name; the first loaded assembly with a
                                // match wins, and assemblies that throw while listing types are
                                // skipped.
                                var t = asm.GetType(simple, throwOnError: false)
                                        ?? asm.GetTypes().FirstOrDefault(t => string.Equals(t.FullName, simple, StringComparison.Ordinal)
                                                                              || string.Equals(t.Name, simple, StringComparison.Ordinal));
                                asmQualified = t;
                            }
                            catch { }
                            if (asmQualified != null) break;
                        }
                    }
                    // If no assembly matched, the field is set to null.
                    value = asmQualified;
                }
            }
            // SetValue throws ArgumentException when the value's type does not fit the field.
            fi.SetValue(obj, value);
        }


    }
}

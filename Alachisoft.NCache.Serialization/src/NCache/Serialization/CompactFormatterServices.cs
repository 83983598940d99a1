using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Serialization
{
    /// <summary>
    /// Types registered for compact serialization. The compact format records each type by its
    /// full name and assembly; a registered type is read back by its full name alone, so both ends
    /// agree on it even when they compiled it into differently named assemblies.
    /// </summary>
    public static class CompactFormatterServices
    {
        private static readonly ConcurrentDictionary<string, Type> s_types = new ConcurrentDictionary<string, Type>();

        /// <summary>Resolves recorded names to registered types; others are left to the reader.</summary>
        internal static readonly SerializationBinder Binder = new RegisteredTypeBinder();

        /// <summary>
        /// Registers <paramref name="type"/>; an array type registers its element type, the name
        /// the format records for arrays. The handle of the handle-based format is not needed by
        /// this one, which names each type; a surrogate writes and reads the type's objects.
        /// </summary>
        public static void RegisterCompactType(Type type, short typeHandle, ISerializationSurrogate surrogate)
        {
            Type recorded = type.IsArray ? type.GetElementType() : type;
            s_types[recorded.FullName] = recorded;
            if (surrogate != null)
                CompactWriter.RegisterSurrogate(type, surrogate);
        }

        private sealed class RegisteredTypeBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                Type type;
                if (s_types.TryGetValue(typeName, out type))
                    return type;
                // A generic type (a list or dictionary of registered types): its definition as this
                // end has it, made with each argument bound in turn.
                int open = typeName.IndexOf('[');
                if (open < 0 || typeName.EndsWith("]]", StringComparison.Ordinal) == false)
                    return null;
                Type definition = Type.GetType(typeName.Substring(0, open), false);
                if (definition == null || !definition.IsGenericTypeDefinition)
                    return null;
                List<Type> arguments = new List<Type>();
                foreach (string argument in SplitArguments(typeName.Substring(open + 1, typeName.Length - open - 2)))
                {
                    int comma = NameEnd(argument);
                    string name = argument.Substring(0, comma).Trim();
                    string assembly = comma < argument.Length ? argument.Substring(comma + 1).Trim() : string.Empty;
                    Type bound = BindToType(assembly, name) ?? Type.GetType(name + (assembly.Length > 0 ? ", " + assembly : string.Empty), false) ?? Type.GetType(name, false);
                    if (bound == null)
                        return null;
                    arguments.Add(bound);
                }
                return arguments.Count == definition.GetGenericArguments().Length ? definition.MakeGenericType(arguments.ToArray()) : null;
            }

            /// <summary>The bracketed arguments of "[a, asm],[b, asm]", each without its brackets.</summary>
            private static IEnumerable<string> SplitArguments(string text)
            {
                int depth = 0, start = 0;
                for (int i = 0; i < text.Length; i++)
                {
                    if (text[i] == '[' && depth++ == 0)
                        start = i + 1;
                    else if (text[i] == ']' && --depth == 0)
                        yield return text.Substring(start, i - start);
                }
            }

            /// <summary>Where a type name ends in "name, assembly": its first comma outside brackets.</summary>
            private static int NameEnd(string argument)
            {
                int depth = 0;
                for (int i = 0; i < argument.Length; i++)
                {
                    if (argument[i] == '[') depth++;
                    else if (argument[i] == ']') depth--;
                    else if (argument[i] == ',' && depth == 0) return i;
                }
                return argument.Length;
            }
        }
    }
}

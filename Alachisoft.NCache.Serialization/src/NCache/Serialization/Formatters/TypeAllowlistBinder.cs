/*
 * Resolves type names during deserialization only after a name-based check: names under
 * System.Collections. and a fixed set of core type names pass outright, and any other name must
 * equal the full name of a type given to For. When a type passes by the first route,
 * EnsurePermitted walks its element or generic argument types recursively, so a collection of an
 * unlisted class is refused. LoadType then finds the Type, trying the named assembly first and
 * falling back to Type.GetType.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

namespace Alachisoft.NCache.Serialization.Formatters
{
    /// <summary>
    /// A <see cref="SerializationBinder"/> that only resolves types on the allowlist.
    /// Required when accepting untrusted NRBF input. 
    /// </summary>
    /// <example>
    /// <code>
    /// var fmt = new BinaryFormatter {
    ///     Binder = TypeAllowlistBinder.For(typeof(Order), typeof(LineItem))
    /// };
    /// </code>
    /// </example>
    public sealed class TypeAllowlistBinder : SerializationBinder
    {
        /// <summary>
        /// Holds each allowed type's FullName, or Name when FullName is null, compared ordinally;
        /// duplicates collapse.
        /// </summary>
        private readonly HashSet<string> _allowedTypeNames;

        private TypeAllowlistBinder(IEnumerable<Type> allowed)
        {
            _allowedTypeNames = new HashSet<string>(allowed.Select(t => t.FullName ?? t.Name), StringComparer.Ordinal);
        }

        public static TypeAllowlistBinder For(params Type[] allowedTypes) => new(allowedTypes);
        public static TypeAllowlistBinder For(IEnumerable<Type> allowedTypes) => new(allowedTypes);

        public override Type? BindToType(string? assemblyName, string typeName)
        {
            // Permit a small set of safe BCL types unconditionally (collections,
            // primitives, string). Anything else has to be on the list.

            if (IsPermittedBclType(typeName))
            {
                // The type is loaded before its parts are checked, so an unresolvable name throws
                // from LoadType before any allowlist check.
                var bclType = LoadType(assemblyName, typeName);
                // Example: System.Collections.Generic.List`1 of Ns.Order loads, is generic, and
                // passes only if "Ns.Order" is in the set; otherwise EnsurePermitted throws.
                if (bclType != null && bclType.IsArray)
                    EnsurePermitted(bclType);
                else if (bclType != null && bclType.IsGenericType)
                {
                    foreach (var arg in bclType.GetGenericArguments())
                        EnsurePermitted(arg);
                }
                return bclType;
            }

            // Exact, case-sensitive match on the type name; the assembly name plays no part in
            // this check.
            if (!_allowedTypeNames.Contains(typeName))
                throw new SerializationException($"Deserialization of type '{typeName}' is not permitted. Add it to {nameof(TypeAllowlistBinder)} to allow it.");

            return LoadType(assemblyName, typeName);
        }

        /// <summary>
        /// Arrays unwrap to their element type, CLR primitives such as Int32 or Char pass, and a
        /// listed full name passes; otherwise the generic definition name, or the plain name, must
        /// be a permitted core name, listed, or System.Nullable`1, before each generic argument is
        /// checked in turn. Example: Nullable&lt;int&gt;[] unwraps to Nullable&lt;int&gt;, whose
        /// definition System.Nullable`1 passes, then Int32 passes as a primitive.
        /// </summary>
        private void EnsurePermitted(Type t)
        {
            if (t.IsArray) { EnsurePermitted(t.GetElementType()!); return; }
            if (t.IsPrimitive) return;

            var name = t.FullName ?? t.Name;
            if (_allowedTypeNames.Contains(name)) return;

            var defName = t.IsGenericType ? (t.GetGenericTypeDefinition().FullName ?? name) : name;
            if (!IsPermittedBclType(defName) && !_allowedTypeNames.Contains(defName) && defName != "System.Nullable`1")
                throw new SerializationException($"Deserialization of type '{name}' is not permitted. Add it to {nameof(TypeAllowlistBinder)} to allow it.");

            if (t.IsGenericType)
            {
                foreach (var arg in t.GetGenericArguments())
                    EnsurePermitted(arg);
            }
        }

        /// <summary>
        /// Any failure loading the named assembly, or the type not being found in it, falls back to
        /// Type.GetType on the bare name with throwOnError set, so an unresolvable name ends in an
        /// exception rather than null.
        /// </summary>
        private static Type? LoadType(string? assemblyName, string typeName)
        {
            if (!string.IsNullOrEmpty(assemblyName))
            {
                try
                {
                    var asm = Assembly.Load(new AssemblyName(assemblyName));
                    var t = asm.GetType(typeName, throwOnError: false);
                    if (t != null) return t;
                }
                catch { /* fall through */ }
            }
            return Type.GetType(typeName, throwOnError: true);
        }

        /// <summary>
        /// Tests the name string only: any name starting with System.Collections. passes, plus
        /// twelve exact core names; generic arguments inside the name are not examined here.
        /// </summary>
        private static bool IsPermittedBclType(string typeName) =>
            // Generic collections
            typeName.StartsWith("System.Collections.Generic.", StringComparison.Ordinal) ||
            typeName.StartsWith("System.Collections.", StringComparison.Ordinal) ||
            // Primitives and common value types
            typeName is "System.String" or "System.Int32" or "System.Int64" or "System.Double"
                or "System.Single" or "System.Boolean" or "System.Decimal" or "System.Byte"
                or "System.Guid" or "System.DateTime" or "System.DateTimeOffset" or "System.Object";
    }
}

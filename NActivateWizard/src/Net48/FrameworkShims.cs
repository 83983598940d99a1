using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

/// <summary>
/// Two framework members that the linked files of other parts call and .NET Framework 4.8 lacks,
/// given here with the same behaviour. In the global namespace so that every linked file sees them.
/// </summary>
internal static class FrameworkShims
{
    extension(Path)
    {
        /// <summary>True for a path that names one location whatever the current folder and drive.</summary>
        public static bool IsPathFullyQualified(string path)
        {
            if (Path.DirectorySeparatorChar == '/')
                return path.StartsWith("/", StringComparison.Ordinal);
            return (path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && IsSeparator(path[2]))
                || (path.Length >= 2 && IsSeparator(path[0]) && IsSeparator(path[1]));
        }
    }

    extension(RuntimeHelpers)
    {
        public static object GetUninitializedObject(Type type)
        {
            return FormatterServices.GetUninitializedObject(type);
        }
    }

    private static bool IsSeparator(char c)
    {
        return c == '\\' || c == '/';
    }
}

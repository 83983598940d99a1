/*
 * Declares three method identifiers as enum constants, valued 0, 1 and 2.
 */
namespace Alachisoft.NCache.NetJNIBridge.JavaWrappers.Scanner
{
    public enum MethodName
    {
        GetClassNames,
        GetFieldsDictionary,
        GetManifestAttributes
    }
}

/*
 * Identifies scanner operations: class names, fields dictionary, manifest attributes.
 */
namespace Alachisoft.NCache.NetJNIBridge.JavaWrappers.Scanner
{
    public enum MethodName
    {
        GetClassNames = 0,
        GetFieldsDictionary,
        GetManifestAttributes
    }
}

namespace Alachisoft.NCache.NetJNIBridge.JavaWrappers.Scanner
{
    /// <summary>A field of a scanned Java class, as the web manager keeps the uploaded Java types.</summary>
    public class Fields
    {
    }
}

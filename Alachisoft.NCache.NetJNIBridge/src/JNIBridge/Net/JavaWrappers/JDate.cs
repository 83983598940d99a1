namespace Alachisoft.NCache.JNIBridge.Net.JavaWrappers
{
    /// <summary>
    /// A java.util.Date, handed between the Java helpers that read and build dates.
    /// </summary>
    public class JDate : JObject
    {
        public JDate(JObject other) : base(other)
        {
        }
    }
}

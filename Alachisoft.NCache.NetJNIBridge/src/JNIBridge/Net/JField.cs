namespace Alachisoft.NCache.JNIBridge.Net
{
    /// <summary>
    /// A field of a Java class, found by name and type signature.
    /// </summary>
    public class JField : JMember
    {
        public JField(JClass declaringClass, string name, string signature, bool isStatic)
            : base(declaringClass, name, signature, isStatic, true)
        {
        }
    }
}

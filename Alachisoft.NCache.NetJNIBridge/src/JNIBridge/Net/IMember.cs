namespace Alachisoft.NCache.JNIBridge.Net
{
    /// <summary>
    /// Interface implemented by all Java member types that can return their containing class.
    /// </summary>
    public interface IMember
    {
        /// <summary>
        /// Gets a JClass that represents the class or interface that declares the member represented 
        /// by this instance, or null if the class cannot be determined.
        /// </summary>
        JClass DeclaringClass
        {
            // Null when the declaring class cannot be determined.
            get;
        }

        /// <summary>
        /// Gets the name of the field or method represented by this instance.
        /// </summary>
        string Name
        {
            // The simple member name, without the class name.
            get;
        }
    }
}

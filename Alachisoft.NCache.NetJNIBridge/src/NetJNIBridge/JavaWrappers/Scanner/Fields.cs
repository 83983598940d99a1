namespace Alachisoft.NCache.NetJNIBridge.JavaWrappers.Scanner
{
    /// <summary>A field of a scanned Java class, as the web manager keeps the uploaded Java types.</summary>
    public class Fields
    {
        public Fields(string name, string type)
        {
            Name = name;
            Type = type;
        }

        public string Name { get; }

        /// <summary>The field's Java type as source names it ("int", "java.lang.String", "long[]").</summary>
        public string Type { get; }

        public string GetName() => Name;

        public new string GetType() => Type;
    }
}

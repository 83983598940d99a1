using System;

namespace Alachisoft.NCache.JNIBridge.Net
{
    /// <summary>
    /// A Java array read through a copy of its elements.
    /// </summary>
    public class JArray : JObject
    {
        private readonly Func<object> _elements;

        private JArray(JObject array, Func<object> elements) : base(array)
        {
            _elements = elements;
        }

        public object Elements
        {
            get { return _elements(); }
        }

        public static explicit operator JArray(JByteArray array)
        {
            return new JArray(array, () => array.Elements);
        }
    }
}

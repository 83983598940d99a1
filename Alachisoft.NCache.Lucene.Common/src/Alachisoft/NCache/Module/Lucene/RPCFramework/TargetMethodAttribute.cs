/*
 * Marks a method with a target method name string and an overload number; the one-argument
 * constructor sets the overload to 1.
 */
using System;


namespace Alachisoft.NCache.Module.Lucene.RPCFramework
{
    /// <summary>
    /// Only methods can carry it, and AllowMultiple is left at its default of false.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class TargetMethodAttribute : Attribute
    {
        public TargetMethodAttribute(string methodName)
        {
            Method = methodName;
            Overload = 1;
        }
        public TargetMethodAttribute(string methodName, int overload)
        {
            Method = methodName;
            Overload = overload;
        }

        private string _methodName;
        private int _overLoad;
        public string Method
        {
            get { return _methodName; }
            set { _methodName = value; }
        }

        public int Overload
        {
            get { return _overLoad; }
            set { _overLoad = value; }
        }
    }
}

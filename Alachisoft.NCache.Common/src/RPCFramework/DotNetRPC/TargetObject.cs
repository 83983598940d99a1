using System;
using System.Reflection;

namespace Alachisoft.NCache.Common.RPCFramework.DotNetRPC
{
    /// <summary>The object whose public methods an <see cref="RPCService{T}"/> runs by name.</summary>
    public class TargetObject<T>
    {
        private readonly T _target;

        public TargetObject(T target)
        {
            _target = target;
        }

        public T Target
        {
            get { return _target; }
        }

        /// <summary>
        /// Runs the public instance method of that name whose parameters take the arguments; the
        /// overload number picks among several that do, in declaration order.
        /// </summary>
        public object InvokeMethod(string methodName, int overload, object[] arguments)
        {
            int candidate = 0;
            foreach (MethodInfo method in typeof(T).GetMethods(BindingFlags.Public | BindingFlags.Instance))
            {
                if (method.Name != methodName || !Accepts(method.GetParameters(), arguments))
                    continue;
                if (candidate++ == overload)
                    return method.Invoke(_target, arguments);
            }
            throw new MissingMethodException(typeof(T).Name, methodName);
        }

        private static bool Accepts(ParameterInfo[] parameters, object[] arguments)
        {
            if (parameters.Length != arguments.Length)
                return false;
            for (int i = 0; i < parameters.Length; i++)
            {
                Type type = parameters[i].ParameterType;
                if (arguments[i] == null ? type.IsValueType && Nullable.GetUnderlyingType(type) == null : !type.IsInstanceOfType(arguments[i]))
                    return false;
            }
            return true;
        }
    }
}

using System;
using System.Reflection;
using System.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Exceptions;

namespace Alachisoft.NCache.Runtime.Serialization.IO
{
    /// <summary>
    /// An exception in the compact format, with what the client protocol carries of one: its type, its
    /// message and a cache exception's error code. It is read back as an exception of that type when the
    /// reader has the type and can make one from the message, else as an OperationFailedException.
    /// </summary>
    internal sealed class ExceptionSurrogate : ISerializationSurrogate
    {
        public void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
        {
            Exception exception = (Exception)obj;
            info.AddValue("type", exception.GetType().FullName);
            info.AddValue("assembly", exception.GetType().Assembly.FullName);
            info.AddValue("message", exception.Message);
            info.AddValue("errorCode", (exception as CacheException)?.ErrorCode ?? 0);
        }

        public object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
        {
            string message = info.GetString("message");
            int errorCode = info.GetInt32("errorCode");
            Type type = CompactReader.FindType(info.GetString("type"), info.GetString("assembly"));
            if (type != null && typeof(Exception).IsAssignableFrom(type))
            {
                if (errorCode != 0 && type.GetConstructor(new[] { typeof(int), typeof(string) }) is ConstructorInfo withCode)
                    return withCode.Invoke(new object[] { errorCode, message });
                if (type.GetConstructor(new[] { typeof(string) }) is ConstructorInfo withMessage)
                    return withMessage.Invoke(new object[] { message });
            }
            return new OperationFailedException(errorCode, message);
        }
    }
}

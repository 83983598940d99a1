using Alachisoft.NCache.Common.Module;
using Alachisoft.NCache.Runtime.Exceptions;
using System;
using System.Collections.Generic;

namespace Alachisoft.NCache.Common.Extensibility.Server
{
    public abstract class AbstractObjectManager
    {
        /// <summary>
        /// Method responsible for returning an instance of ServerSurrogateObject behaving as facade to the actual object instance.
        /// </summary>
        /// <param name="objectUid"></param>
        /// <returns></returns>
        public abstract ServerSurrogateObject GetInstance(string objectUid, string methodName);

        /// <summary>
        /// Method responsible for creating a new instance of ServerSurrogateObject against the passed parameters.  
        /// 
        /// This is usually responsible for initializing an instance into cache which shall be required by MethodInvocationCallContext.
        /// This means that after this call, a corresponding instance of ServerSurrogateObject must be found in the cache.
        /// </summary>
        /// <param name="clientID"></param>
        /// <param name="objectUid"></param>
        /// <param name="instanceType"></param>
        /// <param name="constructorArguments"></param>
        /// <param name="callBytes"></param>
        /// <returns></returns>
        public abstract ServerSurrogateObject CreateInstance(string clientID, string objectUid, string instanceType, object[] constructorArguments, byte[] callBytes = null);

        /// <summary>
        /// Disposes the instance against the specified object uid
        /// </summary>
        /// <param name="objectUID">Unique identifier for instance to be disposed</param>
        public abstract void DipsoseInstance(string objectUID);

        /// <summary>
        /// Call to invoke a static method with the parameters as defined in SurrogateInvocationContext
        /// </summary>
        /// <param name="invocationContext">SurrogateInvocationContext containing detailed information about static method calls</param>
        /// <returns></returns>
        public abstract SurrogateResponse InvokeStaticMethod(string Method,int overload,object[] arguments,string instanceType, string clientId);

        /// <summary>
        /// Called after initialization and usually at the time of client connection.
        /// Use to handle events raised by the clients and subscription operations.
        /// Raise relative events to the client to notify subscription and unsubscription.
        /// This information will be stored at client and can be requested when required.
        /// </summary>
        /// <param name="clientEntry"></param>
        public virtual void Initialize(Dictionary<string, Object> settings) { }
    }
}

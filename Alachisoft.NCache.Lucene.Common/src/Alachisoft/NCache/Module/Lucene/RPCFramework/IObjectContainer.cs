using Alachisoft.NCache.Common.Extensibility.Server;

namespace Alachisoft.NCache.Module.Lucene.RPCFramework
{
    /// <summary>
    /// Holds objects used duing execution of different Lucene methods.
    /// </summary>
    public interface IObjectContainer
    {
        /// <summary>
        /// Retrieves server surrogate object for particular client process.
        /// </summary>
        /// <param name="objectUid">Unique object id used to retrieve surrogate object from container.</param>
        /// <param name="methodName">Server surrogate object method used to retrieve surrogate object from container.</param>
        ServerSurrogateObject GetInstance(string objectUid, string methodName);

        /// <summary>
        /// Adds server surrogate object in container against unique object id on client process.
        /// </summary>
        /// <param name="ObjectUid">Unique object id used to identify surrogate object from container.</param>
        /// <param name="instance">Object reference to be stored to container.</param>
        void AddInstance(string ObjectUid, ServerSurrogateObject instance);

        /// <summary>
        /// Adds client process id agains its particular unique id.
        /// </summary>
        /// <param name="clientID">Client process id</param>
        /// <param name="ncacheDirObjectId">Unique id of client process to map with clientID.</param>
        void AddClientObject(string clientID, string ncacheDirObjectId);

        /// <summary>
        /// Remove reference of server surrogate object against specified object id.
        /// Usually done when client object is disposed.
        /// </summary>
        /// <param name="objectUid">Object id of client object.</param>
        void RemoveInstance(string objectUid);
    }
}

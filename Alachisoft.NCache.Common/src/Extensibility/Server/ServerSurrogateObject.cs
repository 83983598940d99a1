/*
 * Server-side base for surrogate objects. Subclasses expose the wrapped instance and run property
 * reads, property writes and method calls, each answered with a SurrogateResponse. The base class
 * also keeps a map of dependent surrogate objects keyed by ObjectUID, created lazily and guarded
 * by a private lock.
 */
using Alachisoft.NCache.Common.Module;
using Alachisoft.NCache.Runtime.Exceptions;
using System.Collections.Generic;

namespace Alachisoft.NCache.Common.Extensibility.Server
{
    public abstract class ServerSurrogateObject : SurrogateObjectBase, IServerSurrogateObject
    {

        /// <summary>
        /// Stays null until the first AddDependentObjects call.
        /// </summary>
        protected IDictionary<string,ServerSurrogateObject> _instancesOpened;

        public abstract object WrappedInstance { get; }
        public ServerSurrogateObject(string objectUID) : base (objectUID)
        {
        }

        public abstract SurrogateResponse InvokePropertyGetter(string property);

        public abstract SurrogateResponse InvokePropertySetter(string property, object value);

        public abstract SurrogateResponse InvokeMethod(string method, int overload, object[] arguments, ModuleOperationContext operationContext);

        private object _syncLock = new object();

        /// <summary>
        /// The base returns null, so callers get state only from subclasses that override this.
        /// </summary>
        public virtual SurrogateObjectState GetSurrogateObjectState()
        {
            return null;
        }

        public virtual void AddDependentObjects(ServerSurrogateObject instance)
        {
            lock (_syncLock)
            {
                // The map is created inside the lock, so two first callers cannot each build their
                // own. When a UID is already present, the first instance stays and later ones are
                // ignored.
                if (_instancesOpened == null)
                    _instancesOpened = new System.Collections.Concurrent.ConcurrentDictionary<string, ServerSurrogateObject>();

                if (!_instancesOpened.ContainsKey(instance.ObjectUID))
                    _instancesOpened.Add(instance.ObjectUID, instance);
            }
        }

        public virtual void RemoveDependantInstance(string objectUID)
        {
            lock (_syncLock)
            {
                // Does nothing when no dependent was ever added, because the map is still null
                // then.
                _instancesOpened?.Remove(objectUID);
            }
        }
    }
}

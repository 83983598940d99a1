/*
 * Base surrogate object holding a unique id, which UpdateObjectUID can replace later. Its other
 * members are virtual defaults: not renewable, a null object type, and no-op Dispose and
 * InitializeInstance.
 */
using System;

using Alachisoft.NCache.Runtime.Exceptions;

namespace Alachisoft.NCache.Common.Extensibility
{
    public class SurrogateObjectBase : ISurrogateObject
    {
        private string _objectUID;

        public virtual bool IsRenewable => false;

        public virtual bool IsInvalid { get; set; }

        /// <summary>
        /// Without an explicit id, a fresh GUID string becomes the ObjectUID.
        /// </summary>
        public SurrogateObjectBase() : this(Guid.NewGuid().ToString()) { }

        public SurrogateObjectBase(string objectUID)
        {
            _objectUID = objectUID;
        }

        public virtual bool Disposed { get; set; }

        public virtual Type ObjectType
        {
            get { return null; }
        }

        public void UpdateObjectUID(string objectUID)
        {
            _objectUID = objectUID;
        }

        public string ObjectUID
        {
            get { return _objectUID; }
        }

        public virtual void Dispose()
        {
        }

        public virtual void InitializeInstance(object[] args,Module.ExecutionContext executionContext)
        {
        }
    }
}

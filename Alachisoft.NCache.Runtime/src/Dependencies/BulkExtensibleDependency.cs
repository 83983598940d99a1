using System.Collections.Generic;

namespace Alachisoft.NCache.Runtime.Dependencies
{
    /// <summary>
    /// An extensible dependency that the server evaluates together with all others of its type in
    /// one EvaluateBulk call.
    /// </summary>
    public abstract class BulkExtensibleDependency : ExtensibleDependency
    {
        public abstract void EvaluateBulk(IEnumerable<BulkExtensibleDependency> dependencies);
    }
}

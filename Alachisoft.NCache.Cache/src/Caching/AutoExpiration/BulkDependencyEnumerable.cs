/*
 * Wraps a sequence of bulk dependencies so that enumerating it skips null entries. The object is
 * its own enumerator: it takes the inner enumerator once at construction and forwards Current,
 * Reset and Dispose to it.
 */
using Alachisoft.NCache.Runtime.Dependencies;
using System.Collections;
using System.Collections.Generic;

namespace Alachisoft.NCache.Caching.AutoExpiration
{
    /// <summary>
    /// Class providing an IEnumerable<BulkExtensibleDependency> for bulk dependencies.
    /// </summary>
    public class BulkDependencyEnumerable : IEnumerable<BulkExtensibleDependency>, IEnumerator<BulkExtensibleDependency>
    {
        private IEnumerator<BulkExtensibleDependency> _enumerator;
        public BulkDependencyEnumerable(IEnumerable<BulkExtensibleDependency> dependencies)
        {
            _enumerator = dependencies.GetEnumerator();
        }

        public IEnumerator<BulkExtensibleDependency> GetEnumerator()
        {
            // Returns this same instance, not a fresh enumerator, so every enumeration of the
            // object shares one position; a second foreach resumes where the previous one stopped
            // unless Reset is called first.
            return this;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this;
        }

        public BulkExtensibleDependency Current
        {
            get { return _enumerator.Current; }
        }

        object IEnumerator.Current
        {
            get { return _enumerator.Current; }
        }

        public bool MoveNext()
        {
            // Advances past null elements. For an inner sequence [null, A, null], the first call
            // skips the null, stops on A and returns true; the second call skips the trailing
            // null, reaches the end and returns false.
            bool hasNext = false;
            bool moved;
            do
            {
                moved = _enumerator.MoveNext();
                if (moved && _enumerator.Current != null)
                {
                    hasNext = true;
                    break;
                }
            }
            while (moved && _enumerator.Current == null);
            return hasNext;
        }

        public void Reset()
        {
            _enumerator.Reset();
        }

        public void Dispose()
        {
            _enumerator.Dispose();
        }
    }
}

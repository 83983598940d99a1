using System;
using System.Collections.Generic;
using Alachisoft.NCache.Runtime.Dependencies;

namespace Alachisoft.NCache.Runtime.CustomDependencyProviders
{
    /// <summary>
    /// Makes the dependencies that a <see cref="CustomDependency"/> naming this provider asks for:
    /// deployed on the server with <c>Add-CustomDependency</c>, started with the parameters of the
    /// cache's <c>custom-dependency</c> settings.
    /// </summary>
    public interface ICustomDependencyProvider : IDisposable
    {
        void Init(IDictionary<string, string> parameters, string cacheName);

        /// <summary>The dependency the item of <paramref name="key"/> is kept under; the server polls its HasChanged.</summary>
        ExtensibleDependency CreateDependency(string key, IDictionary<string, string> dependencyParameters);
    }
}

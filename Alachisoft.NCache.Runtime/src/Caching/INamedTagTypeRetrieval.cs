using System;

namespace Alachisoft.NCache.Runtime.Caching
{
    /// <summary>Gives the type of a named tag's value, so a tool can write it down and restore the tag as that type.</summary>
    public interface INamedTagTypeRetrieval
    {
        Type GetTypeInternal(object key);
    }
}

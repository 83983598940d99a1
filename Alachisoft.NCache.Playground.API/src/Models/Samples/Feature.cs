/*
 * Root holder of a list of operation trees.
 */
using System.Collections.Generic;

namespace Alachisoft.NCache.Playground.API.Models.Samples
{
    public class Feature
    {
        public IList<CacheOperationDTO> Features { get; set; }
    }
}

/*
 * Operation node whose Operations list holds child nodes of the same type, forming a tree.
 */
using System.Collections.Generic;
using Alachisoft.NCache.Playground.API.Models.Common;

namespace Alachisoft.NCache.Playground.API.Models.Samples
{
    public class CacheOperationDTO : OperationsDetail
    {
        public IList<CacheOperationDTO> Operations { get; set; }
    }
}

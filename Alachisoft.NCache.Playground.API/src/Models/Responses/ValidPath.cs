/*
 * Wraps a list of path strings under the lowercase name paths.
 */
using System.Collections.Generic;

namespace Alachisoft.NCache.Playground.API.Models.Responses
{
    public class ValidPath
    {
        public ValidPath()
        {
            
        }
        public IList<string> paths { get; set; }

    }
}

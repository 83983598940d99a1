/*
 * Adds a code file name to the operation types and sample language inherited from OperationsParam.
 */
using Alachisoft.NCache.Playground.API.Models.Common;

namespace Alachisoft.NCache.Playground.API.Models
{
    public class CopyFile : OperationsParam
    {
        public CopyFile()
        {
            
        }
        public string CodeFile { get; set; }
    }
}

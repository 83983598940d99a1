/*
 * Sample definition that combines shared details with one configuration block and a list of tabs.
 */
using System.Collections.Generic;
using Alachisoft.NCache.Playground.API.Models.Common;

namespace Alachisoft.NCache.Playground.API.Models.Samples 
{
    public class OperationJson : OperationsDetail
    {
        public ConfigurationData Configuration { get; set; }
        public IList<TabData> Tabs { get; set; }
    }
}

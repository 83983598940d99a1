/*
 * Declares a JvCache line-graph controller whose only member, a parameterless constructor,
 * forwards to LineGraphController, so all its behaviour comes from that base class.
 */
using Alachisoft.NCMonitor.Components.View.Widget;
using ZedGraph;

namespace Alachisoft.NCMonitor.Components.Controller.NCache.Client.JvCache
{
    class JvCacheLineGraphController : LineGraphController
    {
        
        #region / - - - - - - - - Constructor - - - - - - - - /

        public JvCacheLineGraphController () : base() { }

        #endregion
    }
}

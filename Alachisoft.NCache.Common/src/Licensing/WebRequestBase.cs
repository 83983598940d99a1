using Newtonsoft.Json;

namespace Alachisoft.NCache.Common.Licensing
{
    /// <summary>Base of the JSON bodies sent to the licensing service.</summary>
    public class WebRequestBase
    {
        /// <summary>The request as the JSON body it is sent as.</summary>
        public string Serialize()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}

using System;
using System.Globalization;
using System.Security;

namespace Alachisoft.NCache.Licensing.DOM
{
    /// <summary>The environment an activation is for and the client licences it asks for (-1: none given).</summary>
    [Serializable]
    public class DeploymentInfo
    {
        public string Name { get; set; }
        public int ClientCpus { get; set; } = -1;

        public string ToXml()
        {
            return string.Format(CultureInfo.InvariantCulture, "<DeploymentInfo><Name>{0}</Name><ClientCpus>{1}</ClientCpus></DeploymentInfo>",
                SecurityElement.Escape(Name ?? string.Empty), ClientCpus);
        }

        public string ToLinearText()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}:{1}", Name ?? string.Empty, ClientCpus);
        }
    }
}

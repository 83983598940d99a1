using System;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace Alachisoft.NCache.Tools.Common
{
    /// <summary>What an exported configuration says of where it came from (export-info.ncconf).</summary>
    [Serializable]
    [XmlRoot("export-info")]
    public class ExportInfo
    {
        [XmlElement("ncache-version")]
        public string NCacheVersion { get; set; }

        [XmlElement("version")]
        public string Version { get; set; }

        [XmlElement("server")]
        public string Server { get; set; }

        [XmlElement("export-date")]
        public string ExportDate { get; set; }

        /// <summary>The numbers the version text starts with ("5.3.6" of "5.3.6 SP2"); null when it starts with none.</summary>
        public static Version GetVersion(string version)
        {
            Match match = Regex.Match(version ?? string.Empty, @"^\s*v?(\d+)(\.\d+){0,3}");
            if (!match.Success) return null;
            string numbers = match.Value.Trim().TrimStart('v');
            return System.Version.TryParse(numbers.Contains('.') ? numbers : numbers + ".0", out Version parsed) ? parsed : null;
        }
    }
}

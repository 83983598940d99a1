using System;
using System.Globalization;
using System.Security;
using System.Text;
using System.Xml.Serialization;

namespace Alachisoft.NCache.Licensing.DOM
{
    /// <summary>The installed product and the state of its activation, as the installation registered it.</summary>
    [Serializable]
    public class Product
    {
        public string ProductName { get; set; }
        public string Edition { get; set; }
        public string Version { get; set; }

        /// <summary>Edition id: the slot of this product in the evaluation data.</summary>
        public int VersionId { get; set; } = -1;

        /// <summary>The installation's code, as the installer stored it.</summary>
        public string InstallCode { get; set; }
        public string InstallType { get; set; }

        /// <summary>Install type given for an activation by the environment it runs in (e.g. aws, azure); not stored.</summary>
        [XmlIgnore]
        public string InstallTypeAsEnv
        {
            get { return InstallType; }
            set { InstallType = value; }
        }

        public string ActivationId { get; set; }
        public string LicenseDuration { get; set; }
        public bool Reactivation { get; set; }
        public bool AutoRenewal { get; set; }
        public bool Recurring { get; set; }

        /// <summary>True while the key being applied is an evaluation extension key.</summary>
        public bool EvalExtension { get; set; }

        /// <summary>Licence violation found on this machine, and when; empty when none.</summary>
        public string ActVoil { get; set; }
        public string VoilDate { get; set; }

        /// <summary>Cores and licences of the previous activation.</summary>
        public string PrevLicenses { get; set; }
        public string PrevPhysicalCores { get; set; }
        public string PrevLogicalCores { get; set; }

        /// <summary>The product with the given keys as an XML element, for the activation log.</summary>
        public string ToXml(string licenseKey, string deactivateCode)
        {
            var xml = new StringBuilder("<Product>");
            foreach (var field in Fields(licenseKey, deactivateCode))
                xml.AppendFormat("<{0}>{1}</{0}>", field.Name, SecurityElement.Escape(field.Value ?? string.Empty));
            return xml.Append("</Product>").ToString();
        }

        /// <summary>The product with the given keys joined by ':' in a fixed order, for the activation request.</summary>
        public string ToLinearText(string licenseKey, string deactivateCode)
        {
            var values = Array.ConvertAll(Fields(licenseKey, deactivateCode), f => f.Value ?? string.Empty);
            return string.Join(":", values);
        }

        private (string Name, string Value)[] Fields(string licenseKey, string deactivateCode)
        {
            return new[]
            {
                ("LicenseKey", licenseKey), ("DeactivateCode", deactivateCode), ("ProductName", ProductName),
                ("Edition", Edition), ("Version", Version), ("VersionId", VersionId.ToString(CultureInfo.InvariantCulture)),
                ("InstallType", InstallType), ("ActivationId", ActivationId), ("LicenseDuration", LicenseDuration),
                ("Reactivation", Reactivation.ToString()), ("AutoRenewal", AutoRenewal.ToString()), ("Recurring", Recurring.ToString())
            };
        }
    }
}

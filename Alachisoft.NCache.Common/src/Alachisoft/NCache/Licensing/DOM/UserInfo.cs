using System;
using System.Security;
using System.Text;

namespace Alachisoft.NCache.Licensing.DOM
{
    /// <summary>Registration details of the account this machine is registered to.</summary>
    [Serializable]
    public class UserInfo
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string Company { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string Country { get; set; }
        public string Zip { get; set; }
        public string Phone { get; set; }

        /// <summary>The licence key the machine is activated with.</summary>
        public string LicenseKey { get; set; }

        /// <summary>The authentication code the licensing service returned for the activation.</summary>
        public string AuthCode { get; set; }

        /// <summary>The key given for a deactivation.</summary>
        public string DeactivateCode { get; set; }

        /// <summary>The evaluation key the machine was registered for evaluation with.</summary>
        public string TrialKey { get; set; }

        /// <summary>The record of the evaluation extensions used, as stored.</summary>
        public string ExtCode { get; set; }

        /// <summary>Address of the licensing service to use instead of the default one; empty for the default.</summary>
        public string CloudUrl { get; set; }

        /// <summary>The machine's cloud activation record, as stored.</summary>
        public string CloudId { get; set; }

        /// <summary>The user's details as an XML element, for the activation log.</summary>
        public string ToXml()
        {
            var xml = new StringBuilder("<UserInfo>");
            foreach (var field in Fields())
                xml.AppendFormat("<{0}>{1}</{0}>", field.Name, SecurityElement.Escape(field.Value ?? string.Empty));
            return xml.Append("</UserInfo>").ToString();
        }

        /// <summary>The user's details joined by ':' in a fixed order, for the activation request.</summary>
        public string ToLinearText()
        {
            var values = Array.ConvertAll(Fields(), f => f.Value ?? string.Empty);
            return string.Join(":", values);
        }

        private (string Name, string Value)[] Fields()
        {
            return new[]
            {
                ("FirstName", FirstName), ("LastName", LastName), ("Email", Email), ("Company", Company),
                ("City", City), ("State", State), ("Country", Country), ("Zip", Zip), ("Phone", Phone)
            };
        }
    }
}

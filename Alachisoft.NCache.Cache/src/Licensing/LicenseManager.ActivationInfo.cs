using System;
using System.Globalization;
using Alachisoft.NCache.Runtime.Exceptions;

namespace Alachisoft.NCache.Licensing
{
    public partial class LicenseManager
    {
        public partial class ActivationInfo
        {
            /// <summary>
            /// Reads a decoded auth code, its fields joined by ':' as NActivate verifies them: machine,
            /// physical cores, licences, version, edition, expiry (M-d-yyyy), install type, activation id,
            /// four MAC addresses, the subscription id (22nd) and the revised version (33rd). What the
            /// code does not carry keeps its default (not perpetual, no grace).
            /// </summary>
            public static ActivationInfo Parse(string authCode)
            {
                string[] fields = (authCode ?? string.Empty).Split(':');
                if (fields.Length < 9)
                    throw new LicensingException("No activation is stored on this machine.");

                string Field(int i) => fields.Length > i && !string.IsNullOrEmpty(fields[i]) ? fields[i] : null;
                var info = new ActivationInfo
                {
                    _machineName = fields[1],
                    _version = fields[4],
                    _editionID = fields[5],
                    _activationId = fields[8],
                    _mac1 = Field(9), _mac2 = Field(10), _mac3 = Field(11), _mac4 = Field(12),
                    _subscriptionId = Field(21),
                    _revisedVersion = Field(32)
                };
                if (!int.TryParse(fields[2], out info._physicalCores) || !int.TryParse(fields[3], out info._licenses)
                    || !DateTime.TryParseExact(fields[6], "M-d-yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out info._expirationDate))
                    throw new LicensingException("The activation stored on this machine is not valid.");
                if (Field(7) != null)
                    info._installType = fields[7];
                return info;
            }
        }
    }
}

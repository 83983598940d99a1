/*
 * Holds one static on-premise license validator and hands it out through Current, which throws
 * DllNotFoundException if that instance is null.
 */
using System;
using System.Collections.Concurrent;

namespace Alachisoft.NCache.Licensing
{
    internal class LicenseProvider
    {
        private static readonly ILicenseValidator licenseValidator = new LicenseManager.OnPremiseLicenseValidator();

        public static ILicenseValidator Current
        {
            get
            {
                if (licenseValidator == null)
                    throw new System.DllNotFoundException("Unable to load nclicense.dll");
                return licenseValidator;
            }
        }

    }
}

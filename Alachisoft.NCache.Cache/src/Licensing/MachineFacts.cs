/*
 * Reads core counts, license count and MAC addresses once in a static constructor and serves them
 * from read-only fields, while Memory is read afresh on each access.
 */
using System;
using System.Collections;
using Alachisoft.NCache.Common.Licensing;

namespace Alachisoft.NCache.Licensing
{
    internal static class MachineFacts
    {
        private static readonly int _numPhysicalCores;
        private static readonly int _numLogicalCores;
        private static readonly int _numLicenses;
        private static readonly ArrayList _addresses;

        static MachineFacts()
        {
            // Starting at -1 lets the fallback tell which values were read before the failure:
            // only those still at or below 0 are replaced. For example, if LogicalCores returns 8
            // and PhysicalCores then throws DllNotFoundException, 8 is kept while physical cores
            // and licenses come from NCLicenseManaged.
            int numCores = -1, numPhysicalCores = -1, numLicenses = -1;
            ArrayList macAddresses;

            // Any exception other than DllNotFoundException escapes the static constructor and
            // surfaces as TypeInitializationException on first use of the class.
            try
            {

                numCores = MachineInfo.LogicalCores;
                numPhysicalCores = MachineInfo.PhysicalCores;
                numLicenses = MachineInfo.Licenses;
                macAddresses = new ArrayList(MachineInfo.MacAddresses);
            }
            catch (System.DllNotFoundException e)
            {
                if (numCores <= 0)
                    numCores = Common.Licensing.Managed.NCLicenseManaged.LogicalCores;

                if (numPhysicalCores <= 0)
                    numPhysicalCores = Common.Licensing.Managed.NCLicenseManaged.PhysicalCores;

                if (numLicenses <= 0)
                    numLicenses = Common.Licensing.Managed.NCLicenseManaged.Licenses;

                // The address list is not tracked like the counts, so the fallback always takes it
                // from the managed source.
                macAddresses = new ArrayList(Common.Licensing.Managed.NCLicenseManaged.MacAddresses);
            }

            _numLogicalCores = numCores;
            _numPhysicalCores = numPhysicalCores;
            _numLicenses = numLicenses;
            _addresses = macAddresses;
        }

        internal static int NumLicenses
        {
            get { return _numLicenses; }
        }

        internal static int NumPhysicalCores
        {
            get { return _numPhysicalCores; }
        }
        internal static int NumLogicalCores
        {
            get { return _numLogicalCores; }
        }

        internal static decimal Memory
        {
            get { return Common.Licensing.MachineInfo.Memory; }
        }

        internal static ArrayList AdapterAddresses
        {
            get { return _addresses; }
        }

    }
}

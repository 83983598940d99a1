/*
 * Helpers that treat cluster addresses by IP alone and ignore ports. GetActivePartitions reduces a
 * member list to its distinct IPs. PortlessEquals and PortlessCompareTo compare two addresses
 * after rebuilding each one with port 0.
 */
using Alachisoft.NCache.Common.Net;
using System;
using System.Collections.Generic;
using System.Net;

namespace Alachisoft.NCache.Common.Topologies.Clustered
{
    public static class SplitManagementUtility
    {
        public static ISet<IPAddress> GetActivePartitions(IList<Address> porMembers)
        {
            HashSet<IPAddress> activePartitions = new HashSet<IPAddress>();

            foreach (Address porAddress in porMembers)
            {
                if (!activePartitions.Contains(porAddress.IpAddress))
                {
                    activePartitions.Add(porAddress.IpAddress);
                }
            }

            return activePartitions; 
        }

        /// <summary>
        /// Both copies are built only from the IP text and port 0, so the result depends on the IPs
        /// alone.
        /// </summary>
        public static bool PortlessEquals(Alachisoft.NCache.Common.Net.Address address1, Alachisoft.NCache.Common.Net.Address address2)
        {
            Alachisoft.NCache.Common.Net.Address ad1 = new Alachisoft.NCache.Common.Net.Address(address1.IpAddress.ToString(), 0);
            Alachisoft.NCache.Common.Net.Address ad2 = new Alachisoft.NCache.Common.Net.Address(address2.IpAddress.ToString(), 0);
            return ad1.Equals(ad2);
        }

        /// <summary>
        /// The ordering comes from Address.CompareTo on the port-0 copies, so two addresses on one
        /// host compare as 0.
        /// </summary>
        public static int PortlessCompareTo(Alachisoft.NCache.Common.Net.Address address1, Alachisoft.NCache.Common.Net.Address address2)
        {
            Alachisoft.NCache.Common.Net.Address ad1 = new Alachisoft.NCache.Common.Net.Address(address1.IpAddress.ToString(), 0);
            Alachisoft.NCache.Common.Net.Address ad2 = new Alachisoft.NCache.Common.Net.Address(address2.IpAddress.ToString(), 0);
            return ad1.CompareTo(ad2);
        }
    }
}

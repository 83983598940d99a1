/*
 * Holds four string constants for new and previous cluster IPs and new and previous client IPs.
 */
using Alachisoft.NCache.Config.NewDom;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.PremiseProvider.ErrorHandling;
using Alachisoft.NCache.PremiseProvider.Utility;
using Alachisoft.NCache.Runtime.Exceptions;


namespace Alachisoft.NCache.PremiseProvider
{
    /// <summary>
    /// The values are the lowercase forms of the constant names.
    /// </summary>
    public class BindedIpType
    {
        public const string NEWCLUSTERIP = "newclusterip";
        public const string PREVIOUSCLUSTERIP = "previousclusterip";
        public const string NEWCLIENTIP = "newclientip";
        public const string PREVIOUSCLIENTIP = "previousclientip";
    }
}

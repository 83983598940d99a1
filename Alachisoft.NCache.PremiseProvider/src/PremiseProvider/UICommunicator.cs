/*
 * Exposes a single shared instance that turns deployment or configuration version mismatches into
 * exceptions. Each mismatch method formats the text registered for the given error code with the
 * cache name and the server node list, then throws a `VersionException` carrying that code.
 * Because both mismatch methods throw, callers never get a normal return from them.
 */
using Alachisoft.NCache.Config.NewDom;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.PremiseProvider.ErrorHandling;
using Alachisoft.NCache.PremiseProvider.Utility;
using Alachisoft.NCache.Runtime.Exceptions;

namespace Alachisoft.NCache.PremiseProvider
{
    public class UICommunicator
    {
        /// <summary>
        /// The static constructor creates the only instance, and the private constructor blocks any
        /// other.
        /// </summary>
        static UICommunicator()
        {
            Instance = new UICommunicator();
        }
        
        private UICommunicator()
        {
        }
        public static UICommunicator Instance { get; }

        internal void ClusterConnectToBridgeAlert()
        {
           
        }

        internal void UpdateSetting(CacheServerConfig cacheConfiguration)
        {
            
        }

        /// <summary>
        /// Always throws. The message comes from `ErrorMessages` for `errorCode`, with the name and
        /// node text as the two format arguments in that order.
        /// </summary>
        internal void DeploymentVersionMismatch(string name, string combineServerNode, int errorCode)
        {
            string[] args = new string[] { name, combineServerNode };
            throw new VersionException(ErrorMessages.GetErrorMessage(errorCode, args), errorCode);
        }

        /// <summary>
        /// Same behaviour as `DeploymentVersionMismatch`, used for configuration version
        /// mismatches.
        /// </summary>
        internal void ConfigVersionMismatch(string name, string combineServerNodes, int errorCode)
        {
            string[] args = new string[] { name, combineServerNodes };
            throw new VersionException(ErrorMessages.GetErrorMessage(errorCode, args), errorCode);
        }
    }
}

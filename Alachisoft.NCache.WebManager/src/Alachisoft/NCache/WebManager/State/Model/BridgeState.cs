using System.Collections.Generic;

namespace Alachisoft.NCache.WebManager.State.Model
{
    /// <summary>
    /// Provides state information about a particular NCache Bridge.
    /// </summary>
    public sealed class BridgeState : CacheStateBase
    {
        #region Properties

        /// <summary>
        /// The name of corresponding bridge.
        /// </summary>
        public string BridgeName { get; }

        /// <summary>
        /// The IP address of the bridge nodes.
        /// </summary>
        public IList<string> BridgeNodes { get; }
        #endregion
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="BridgeState"/> class.
        /// </summary>
        /// <param name="configId">The configuration ID of the corresponding bridge.</param>
        /// <param name="bridgeName">The name of the corresponding bridge.</param>
        /// <param name="bridgeNodes">The IP address of the bridge nodes.</param>
        public BridgeState(string configId, string bridgeName, IEnumerable<string> bridgeNodes)
            : base(configId)
        {
            // The name is stored as given and may be null.
            BridgeName = bridgeName;
            // The nodes are copied so later changes to the source do not alter this state; null
            // becomes an empty list.
            BridgeNodes = new List<string>(
                bridgeNodes ?? _noNodes
            );
        }
        #endregion
    }
}

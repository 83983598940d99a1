/*
 * Holds the connection to one cache's cluster. The caller gives the cache name, its server nodes
 * and node-joined and node-left callbacks, then calls Connect to build and initialize a
 * ClusterManager, which Instance exposes. IsConnected turns true only once Initialize returns.
 */
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Runtime.Exceptions;
using Alachisoft.NCMonitor.Components.Model.Management;
using Alachisoft.NCMonitor.Components.Delegates;

namespace Alachisoft.NCMonitor.Components
{
    public class WebConnectionManager
    {
        #region Fields

        private string _cacheName;
        private string[] _cacheNodes;
        /// <summary>
        /// Null until the first Connect, and replaced by a new ClusterManager on every later
        /// Connect.
        /// </summary>
        private ClusterManager _instance;

        #endregion
        #region Properties

        public bool IsConnected { get; private set; }
        /// <summary>
        /// Null before the first Connect; MonitorHandler checks IsConnected before using it.
        /// </summary>
        public ClusterManager Instance { get => _instance; }
        private NodeJoined _nodeJoined { get; }
        private NodeLeft _nodeLeft { get; }

        #endregion
        public WebConnectionManager(string cacheName, string[] cacheNodes, NodeJoined nodeJoined, NodeLeft nodeLeft)
        {
            _cacheName = cacheName;
            _cacheNodes = cacheNodes;
            IsConnected = false;
            this._nodeJoined = nodeJoined;
            this._nodeLeft = nodeLeft;
        }

        /// <summary>
        /// A second call tears down the existing ClusterManager before building a new one, so a
        /// reconnect never leaves two managers alive.
        /// </summary>
        public void Connect()
        {
            if (this._instance == null)
            {
                ConnectCluster();
            }
            else
            {
                this._instance.UnInitialize();
                this._instance.Dispose();
                this.ConnectCluster();
            }
        }

        internal void ConnectCluster()
        {
            try
            {
                _instance = new ClusterManager(this._cacheName);
                _instance.MonitorID = this._cacheName.ToLower() + "_" + this._cacheNodes[0].ToLower() + "_" + Environment.ProcessId.ToString();
                this._instance.Initialize(_cacheNodes);
                // Set only after Initialize succeeds, so a throw from any step above leaves it
                // unset.
                this.IsConnected = true;
            }
            catch (ManagementException e)
            {
                // IsConnected is reset before rethrowing, so the next InitializeScreen tries to
                // connect again.
                IsConnected = false;
                throw e;
            }
        }
    }
}

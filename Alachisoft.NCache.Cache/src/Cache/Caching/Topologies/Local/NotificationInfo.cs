using System;
using System.Collections.Generic;

namespace Alachisoft.NCache.Cache.Caching.Topologies.Local
{
    /// <summary>
    /// Holds, for one cached item, the clients to notify of its changes and the client that made
    /// the last change.
    /// </summary>
    class NotificationInfo
    {
        private HashSet<String> _clients;
        private string _updatedBy;
        /// <summary>
        /// Gets or sets Client IDs of the clients needing to be notified for the changes made to an object
        /// </summary>
        public HashSet<String> Clients
        {
            get { return _clients; }
            set { _clients = value; }
        }
        /// <summary>
        /// Gets or sets the ID of the client who made the changes to an object.
        /// </summary>
        public String UpdatedBy
        {
            get { return _updatedBy; }
            set { _updatedBy = value; }
        }
        public NotificationInfo()
        {
            _clients = new HashSet<String>();
        }

        /// <summary>
        /// The given set is stored as is, not copied, so later changes by the caller show here. A
        /// null set leaves Clients null, whereas the parameterless constructor always starts with
        /// an empty set.
        /// </summary>
        public NotificationInfo(HashSet<String> clients, String updatedBy)
        {
            _clients = clients;
            _updatedBy = updatedBy;
        }
    }
}

/*
 * Holds query-related data in four serializable wrappers, each around one dictionary: two map
 * strings to string lists, one maps strings to EventDataFilter, and one maps type names to
 * PredicateHolder lists. Property access and Clone lock on the wrapper itself; Clone builds a new
 * dictionary with new lists around the same elements and wraps it through a private constructor.
 * Serialization goes through SerializationUtility's dictionary helpers. The getters return the
 * live dictionary, so the lock covers only reading the reference, not what callers later do with
 * it.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;
using Alachisoft.NCache.Runtime.Events;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Caching.Queries;


namespace Alachisoft.NCache.Cache.Caching.Queries
{
    public class ClientReferences : ICompactSerializable
    {
        /// <summary>
        /// Each key maps to the client ids listed under it.
        /// </summary>
        private IDictionary<string, IList<string>> _referenceToClient;

        public ClientReferences()
        {
            _referenceToClient = new Dictionary<string, IList<string>>();
        }

        /// <summary>
        /// Used by Clone to wrap the already-copied dictionary without copying it again.
        /// </summary>
        private ClientReferences(IDictionary<string, IList<string>> referenceToClient)
        {
            _referenceToClient = referenceToClient;
        }

        public IDictionary<string, IList<string>> ReferenceToClients
        {
            get { lock (this) { return _referenceToClient; } }
        }

        public ClientReferences Clone()
        {
            // Each list is copied into a new List, and the strings are immutable, so changes to
            // the clone never reach this instance.
            IDictionary<string, IList<string>> clonedReferenceToClient = new Dictionary<string, IList<string>>();
            lock (this)
            {
                foreach (KeyValuePair<string, IList<string>> pair in _referenceToClient)
                {
                    IList<string> clientList = new List<string>();
                    foreach (string clientId in pair.Value)
                        clientList.Add(clientId);

                    clonedReferenceToClient.Add(pair.Key, clientList);
                }
            }
            return new ClientReferences(clonedReferenceToClient);
        }

        #region ICompactSerializable Members
        public void Deserialize(CompactReader reader)
        {
            // Replaces the whole dictionary with the one read from the stream.
            _referenceToClient = SerializationUtility.DeserializeDictionaryList<string, string>(reader, null);
        }

        public void Serialize(CompactWriter writer)
        {
            SerializationUtility.SerializeDictionaryList<string, string>(_referenceToClient, writer);
        }
        #endregion

        public override string ToString()
        {
            // Each key writes "Key : k " followed by "Value : id " per client, so key "q1" with
            // clients "a" and "b" gives "Key : q1 Value : a Value : b ".
            StringBuilder serializedObj = new StringBuilder();
            lock (this)
            {
                foreach (KeyValuePair<string, IList<string>> pair in _referenceToClient)
                {
                    serializedObj.Append("Key : " + pair.Key + " ");

                    foreach (string clientId in pair.Value)
                        serializedObj.Append("Value : " + clientId + " ");
                }
            }
            return serializedObj.ToString();
        }

    }

    /// <summary>
    /// clients will be notified for the events having generated notification as true according to registered Query
    /// These are those events for specific key on which registeredQuery is matched
    /// </summary>
    internal class CQEventsNotification : ICompactSerializable
    {
        /// <summary>
        /// Maps a string key to the EventDataFilter stored for it.
        /// </summary>
        IDictionary<string, EventDataFilter> _eventsNotifications;

        public CQEventsNotification()
        {
            _eventsNotifications = new Dictionary<string, EventDataFilter>(); 
        }

        private CQEventsNotification(IDictionary<string, EventDataFilter> notificationsForEvents)
        {
            _eventsNotifications = notificationsForEvents;
        }

        public IDictionary<string, EventDataFilter> CQEventsNotifications
        {
            get { lock (this) { return _eventsNotifications; } }
        }

        public CQEventsNotification Clone()
        {
            // Only the dictionary is new; each key keeps the same EventDataFilter value.
            IDictionary<string, EventDataFilter> _clonedEventsNotifications = new Dictionary<string, EventDataFilter>();
            lock (this)
            {
                foreach (KeyValuePair<string, EventDataFilter> pair in _eventsNotifications)
                {
                    
                        _clonedEventsNotifications.Add(pair.Key,pair.Value);
                }
            }
            return new CQEventsNotification(_clonedEventsNotifications);
        }
        #region ICompactSerializable Members
        public void Deserialize(CompactReader reader)
        {
            _eventsNotifications = SerializationUtility.DeserializeDictionary<string,EventDataFilter>(reader, null);
        }

        public void Serialize(CompactWriter writer)
        {
            SerializationUtility.SerializeDictionary<string,EventDataFilter>(_eventsNotifications, writer);
        }
      #endregion
    }
    /// <summary>
    /// maintains list key on which registeredQuery executed by clientID
    /// </summary>
    internal class CQNotification : ICompactSerializable
    {
        /// <summary>
        /// Maps a string key to a list of string ids.
        /// </summary>
        private  IDictionary<string, IList<string>> _notifications;

        public CQNotification()
        {
            _notifications = new Dictionary<string, IList<string>>();
        }

        private CQNotification(IDictionary<string, IList<string>> notifications)
        {
            _notifications = notifications;
        }

        public IDictionary<string, IList<string>> CQNotifications
        {
            get { lock (this) { return _notifications; } }
        }

        public CQNotification Clone()
        {
            // The id lists are rebuilt one by one, so adding to or removing from the clone's lists
            // leaves this instance untouched.
            IDictionary<string, IList<string>> clonedNotification = new Dictionary<string, IList<string>>();
            lock (this)
            {
                foreach (KeyValuePair<string, IList<string>> pair in _notifications)
                {
                    IList<string> queries = new List<string>();
                    foreach (string uniqueId in pair.Value)
                        queries.Add(uniqueId);

                    clonedNotification.Add(pair.Key, queries);
                }
            }
            return new CQNotification(clonedNotification);
        }
        #region ICompactSerializable Members
        public void Deserialize(CompactReader reader)
        {
            _notifications = SerializationUtility.DeserializeDictionaryList<string,string>(reader, null);
        }

        public void Serialize(CompactWriter writer)
        {
            SerializationUtility.SerializeDictionaryList<string, string>(_notifications, writer);
        }
        #endregion
    }

    /// <summary>
    /// Maintain query list for specific datatype along with client id
    /// </summary>
    internal class TypeSpecificPredicates : ICompactSerializable
    {
        /// <summary>
        /// Maps a type name to the predicate holders registered for it.
        /// </summary>
        private IDictionary<string, IList<PredicateHolder>> _typeSpecificPredicates;

        public TypeSpecificPredicates()
        {
            _typeSpecificPredicates = new Dictionary<string, IList<PredicateHolder>>();
        }

        private TypeSpecificPredicates(IDictionary<string, IList<PredicateHolder>> typeSpecificPredicates)
        {
            _typeSpecificPredicates = typeSpecificPredicates;
        }

        public IDictionary<string, IList<PredicateHolder>> TypeSpecificPredicatesDict
        {
            get { lock (this) { return _typeSpecificPredicates; } }
            // The setter replaces the whole dictionary under the lock; a caller holding the old
            // one keeps the old instance.
            set { lock (this) { _typeSpecificPredicates = value; } }
        }

        public TypeSpecificPredicates Clone()
        {
            // The lists are new but hold the same PredicateHolder objects, so a change inside a
            // holder shows in both copies.
            IDictionary<string, IList<PredicateHolder>> clonedTypeSpecificPredicates = new Dictionary<string, IList<PredicateHolder>>();
            lock (this)
            {
                foreach (KeyValuePair<string, IList<PredicateHolder>> pair in _typeSpecificPredicates)
                {
                    IList<PredicateHolder> uniqueIds = new List<PredicateHolder>();
                    foreach (PredicateHolder uniqueId in pair.Value)
                        uniqueIds.Add(uniqueId);

                    clonedTypeSpecificPredicates.Add(pair.Key, uniqueIds);
                }
            }
            return new TypeSpecificPredicates(clonedTypeSpecificPredicates);
        }

        public void Deserialize(CompactReader reader)
        {
            // Replaces the dictionary with one read from the stream.
            _typeSpecificPredicates = SerializationUtility.DeserializeDictionaryList<string, PredicateHolder>(reader, null);
        }

        public void Serialize(CompactWriter writer)
        {
            SerializationUtility.SerializeDictionaryList<string, PredicateHolder>(_typeSpecificPredicates, writer);
        }
    }
}

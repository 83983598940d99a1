/*
 * Holds what one cluster split has learned during discovery: its own members, with the first one
 * treated as the coordinator, and the members of each other split, keyed by that split's first
 * member. _allMembers gathers every address from both sources so that AddOtherSplit can reject a
 * split that overlaps an earlier one or changes shape. Any such conflict clears
 * FoundAnyClusterSplit and throws InconsistentClusterStateException. Serialize and Deserialize
 * carry the flag, the own members and the other splits. They do not carry _allMembers or
 * AllOtherSplitsAreUnhealthy.
 */
using Alachisoft.NCache.Common.DataStructures.Clustered;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Alachisoft.NCache.Common.Topologies.Clustered
{
    public class DiscoveryReport : ICompactSerializable
    {
        private const string InconsistentClusterMessage = "The Cache-cluster seems to be in inconsistent state. Ignoring the other split's: {0} discovery.";

        private IList<IPAddress> _ownMembers = new List<IPAddress>();
        private ISet<IPAddress> _allMembers = new HashSet<IPAddress>();
        /// <summary>
        /// Each key is the first member of the split as it was passed in, and the value is the
        /// split's full member set.
        /// </summary>
        private IDictionary<IPAddress, HashSet<IPAddress>> _otherSplits = new HashVector<IPAddress, HashSet<IPAddress>>();

        public bool FoundAnyClusterSplit { get; private set; }

        private bool _allSplitsUnhealthy;
        public bool AllOtherSplitsAreUnhealthy
        { get { return _allSplitsUnhealthy; } set { _allSplitsUnhealthy = value; } }

        public IPAddress OwnCoordinator
        {
            get
            {
                // Insertion order of AddOwnMembers decides the coordinator; an empty report has
                // none.
                if (_ownMembers.Count <= 0)
                {
                    return null;
                }
                return _ownMembers[0];
            }
        }

        public IEnumerable<IPAddress> OwnMembers { get { return _ownMembers; } }

        public IEnumerable<HashSet<IPAddress>> OtherSplits { get { return _otherSplits.Values; } }

        public void AddOwnMembers(IEnumerable<IPAddress> members)
        {
            foreach (IPAddress member in members)
            {
                _ownMembers.Add(member);
                _allMembers.Add(member);
            }
        }

        public void Deserialize(CompactReader reader)
        {
            FoundAnyClusterSplit = reader.ReadBoolean();
            _ownMembers = SerializationUtility.DeserializeList<IPAddress>(reader);
            SetOtherFromListofList(SerializationUtility.DeserializeLL<IPAddress>(reader));
        }

        public void Serialize(CompactWriter writer)
        {
            writer.Write(FoundAnyClusterSplit);
            SerializationUtility.SerializeList<IPAddress>(_ownMembers, writer);
            SerializationUtility.SerializeLL<IPAddress>(GetOtherAsListofList(), writer);
        }

        /// <summary>
        /// The first member must not be absent, because First() throws on an empty sequence. For
        /// example, with own members {A,B} and a split {C,D} already stored under C, adding {C,D}
        /// again passes and sets the flag. Adding {C,E} throws because it differs from the stored
        /// set. Adding {E,A} throws because A is already known.
        /// </summary>
        public void AddOtherSplit(IEnumerable<IPAddress> splitMembers)
        {
            HashSet<IPAddress> newSplit = new HashSet<IPAddress>(splitMembers);
            if (_otherSplits.ContainsKey(splitMembers.First()))
            {
                HashSet<IPAddress> existingSplit = _otherSplits[splitMembers.First()];
                // The two subset checks together test set equality while ignoring member order.
                if (!existingSplit.IsSubsetOf(newSplit) || !newSplit.IsSubsetOf(existingSplit))
                {
                    FoundAnyClusterSplit = false;
                    throw new InconsistentClusterStateException(String.Format(InconsistentClusterMessage, splitMembers.First()));
                }
            }
            else
            {
                foreach (IPAddress coordMember in splitMembers)
                {
                    if (_allMembers.Contains(coordMember))
                    {
                        FoundAnyClusterSplit = false;
                        throw new InconsistentClusterStateException(String.Format(InconsistentClusterMessage, splitMembers.First()));
                    }
                }

                _otherSplits[splitMembers.First()] = newSplit;
                foreach (IPAddress member in splitMembers)
                {
                    _allMembers.Add(member);
                }
            }

            FoundAnyClusterSplit = true;
        }

        /// <summary>
        /// Empty inner lists are skipped because they have no first member to key on. Entries
        /// already in the map stay there unless a list with the same first member overwrites them.
        /// </summary>
        private void SetOtherFromListofList(List<List<IPAddress>> superList)
        {

            foreach (List<IPAddress> splitMembers in superList)
                if (splitMembers.Count > 0)
                    _otherSplits[splitMembers.First()] = new HashSet<IPAddress>(splitMembers);

        }
        private List<List<IPAddress>> GetOtherAsListofList()
        {
            List<List<IPAddress>> superList = new List<List<IPAddress>>();
            foreach (HashSet<IPAddress> split in _otherSplits.Values)
            {
                List<IPAddress> splitMembers = new List<IPAddress>();
                // The member order inside each list follows HashSet enumeration, not the order in
                // which members were added.
                splitMembers.AddRange(split);
                superList.Add(splitMembers);
            }

            return superList;
        }
    }
}

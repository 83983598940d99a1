using System.Collections;
using Alachisoft.NCache.Caching.AutoExpiration;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NGroups.Blocks;
using Alachisoft.NGroups.Util;

namespace Alachisoft.NCache.Caching.Topologies.Clustered
{
    /// <summary>
    /// Key dependencies and data groups over the partitions: a key's table of the items depending
    /// on it is kept by the member that holds the key; the data group of an item is asked of the
    /// members that hold it.
    /// </summary>
    internal abstract partial class PartitionOfReplicasCacheBase
    {
        public override Hashtable AddDepKeyList(Hashtable table, OperationContext operationContext)
        {
            return DepKeyList(OpCodes.AddDepKeyList, table, operationContext);
        }

        public override Hashtable RemoveDepKeyList(Hashtable table, OperationContext operationContext)
        {
            return DepKeyList(OpCodes.RemoveDepKeyList, table, operationContext);
        }

        /// <summary>Hands each key's part of the table to the member that holds the key; the results, by key, joined.</summary>
        private Hashtable DepKeyList(OpCodes opCode, Hashtable table, OperationContext operationContext)
        {
            Hashtable result = new Hashtable();
            foreach (DictionaryEntry target in GetTargetNodes(table))
            {
                Address node = (Address)target.Key;
                Hashtable part = (Hashtable)target.Value;
                Hashtable partResult;
                if (node.Equals(Cluster.LocalAddress))
                    partResult = opCode == OpCodes.AddDepKeyList ? _internalCache.AddDepKeyList(part, operationContext) : _internalCache.RemoveDepKeyList(part, operationContext);
                else
                    partResult = Cluster.SendMessage(node, new Function((byte)opCode, new object[] { part, operationContext }), GetFirstResponse, Priority.Normal) as Hashtable;
                if (partResult != null)
                {
                    foreach (DictionaryEntry entry in partResult)
                        result[entry.Key] = entry.Value;
                }
            }
            return result;
        }

        /// <summary>On the member that holds the keys: payload [0] the table, [1] the operation context.</summary>
        protected object handleAddDepKeyList(object info)
        {
            object[] args = (object[])info;
            return _internalCache.AddDepKeyList((Hashtable)args[0], args.Length > 1 ? args[1] as OperationContext : null);
        }

        protected object handleRemoveDepKeyList(object info)
        {
            object[] args = (object[])info;
            return _internalCache.RemoveDepKeyList((Hashtable)args[0], args.Length > 1 ? args[1] as OperationContext : null);
        }

        /// <summary>Each key <paramref name="key"/> depends on, to the list holding the one <see cref="KeyDependencyInfo"/> of <paramref name="key"/>; null when it depends on none.</summary>
        protected Hashtable GetKeyDependencyInfoTable(object key, KeyDependencyInfo[] keysIDependOn)
        {
            if (keysIDependOn == null || keysIDependOn.Length == 0)
                return null;
            Hashtable table = new Hashtable();
            foreach (KeyDependencyInfo info in keysIDependOn)
            {
                if (!table.Contains(info.Key))
                    table[info.Key] = new ArrayList();
                ((ArrayList)table[info.Key]).Add(new KeyDependencyInfo(key.ToString(), info.KeyDependencyType));
            }
            return table;
        }

        protected Hashtable GetKeyDependencyInfoTable(object key, CacheEntry entry)
        {
            return GetKeyDependencyInfoTable(key, entry.KeysIAmDependingOnWithDependencyInfo);
        }

        /// <summary>Each key <paramref name="key"/> depends on, to the list holding <paramref name="key"/>; null when it depends on none.</summary>
        protected Hashtable GetKeysTable(object key, KeyDependencyInfo[] keysIDependOn)
        {
            if (keysIDependOn == null || keysIDependOn.Length == 0)
                return null;
            Hashtable table = new Hashtable();
            foreach (KeyDependencyInfo info in keysIDependOn)
            {
                if (!table.Contains(info.Key))
                    table[info.Key] = new ArrayList();
                ((ArrayList)table[info.Key]).Add(key);
            }
            return table;
        }

        /// <summary>
        /// The dependencies an overwrite drops and adds: "oldKeys" holds those only the old entry
        /// has, "newKeys" those only the new one has.
        /// </summary>
        protected Hashtable GetFinalKeysListWithDependencyInfo(CacheEntry oldEntry, CacheEntry newEntry)
        {
            KeyDependencyInfo[] oldKeys = oldEntry.KeysIAmDependingOnWithDependencyInfo ?? new KeyDependencyInfo[0];
            KeyDependencyInfo[] newKeys = newEntry.KeysIAmDependingOnWithDependencyInfo ?? new KeyDependencyInfo[0];
            Hashtable result = new Hashtable();
            result["oldKeys"] = Except(oldKeys, newKeys);
            result["newKeys"] = Except(newKeys, oldKeys);
            return result;
        }

        private static KeyDependencyInfo[] Except(KeyDependencyInfo[] these, KeyDependencyInfo[] others)
        {
            ArrayList left = new ArrayList();
            foreach (KeyDependencyInfo info in these)
            {
                bool found = false;
                foreach (KeyDependencyInfo other in others)
                    found |= other.Key == info.Key && other.KeyDependencyType == info.KeyDependencyType;
                if (!found)
                    left.Add(info);
            }
            return (KeyDependencyInfo[])left.ToArray(typeof(KeyDependencyInfo));
        }

        /// <summary>The first data group another member finds for the key; null when none does.</summary>
        protected ClusteredOperationResult Clustered_GetGroupInfo(object key, OperationContext operationContext)
        {
            RspList results = Cluster.Broadcast(new Function((byte)OpCodes.GetGroupInfo, new object[] { key, operationContext }, true), GroupRequest.GET_ALL, false, Priority.Normal);
            for (int i = 0; i < results.size(); i++)
            {
                Rsp rsp = (Rsp)results.elementAt(i);
                if (rsp.Received && rsp.Value != null)
                    return new ClusteredOperationResult(rsp.Sender, rsp.Value);
            }
            return null;
        }

        /// <summary>The data groups the other members find for the keys, by key.</summary>
        protected IDictionary Clustered_GetGroupInfoBulk(object[] keys, OperationContext operationContext)
        {
            Hashtable infos = new Hashtable();
            RspList results = Cluster.Broadcast(new Function((byte)OpCodes.GetGroupInfo, new object[] { keys, operationContext }, true), GroupRequest.GET_ALL, false, Priority.Normal);
            for (int i = 0; i < results.size(); i++)
            {
                Rsp rsp = (Rsp)results.elementAt(i);
                if (rsp.Received && rsp.Value is IDictionary)
                {
                    foreach (DictionaryEntry entry in (IDictionary)rsp.Value)
                        infos[entry.Key] = entry.Value;
                }
            }
            return infos;
        }
    }
}

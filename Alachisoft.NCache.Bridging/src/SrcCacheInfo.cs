/*
 * Carries a source cache's ID, its unique ID and a Hashtable of client entries, and writes them to
 * and reads them from a compact serialization stream. Serialize and Deserialize handle the fields
 * in the same order: ID, unique ID, then the client table. Changing the order in one without the
 * other breaks round trips.
 */
using System;
using System.Collections;

using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Bridging
{
    /// <summary>
    /// This class represents informaiton about source cache. It holds id of source cache
    /// as well as clients id's which are currently connected with the bridge on behalf of source cache.
    /// </summary>
    [Serializable]
    public class SrcCacheInfo : ICompactSerializable
    {
        #region Fields..

        private string _srcCacheID;
        private string _srcCacheUniqueID;
        /// <summary>
        /// Starts as an empty table, but the setter or Deserialize can replace it with null.
        /// </summary>
        private Hashtable _clientLst = new Hashtable();

        #endregion

        #region Constructors...

        /// <summary>
        /// Takes the unique ID first and the plain ID second, the reverse of the order used in
        /// serialization.
        /// </summary>
        public SrcCacheInfo(string srcCacheUniqueID, string srcCacheID)
        {
            _srcCacheID = srcCacheID;
            _srcCacheUniqueID = srcCacheUniqueID;
        }

        #endregion

        #region Properities...

        public string SrcCacheID
        {
            get { return _srcCacheID; }
            set { _srcCacheID = value; }
        }

        public string SrcCacheUniqueID
        {
            get { return _srcCacheUniqueID; }
            set { _srcCacheUniqueID = value; }
        }

        public Hashtable ClientLst
        {
            get { return _clientLst; }
            set { _clientLst = value; }
        }

        #endregion

        #region ICompactSerializable Members

        public void Deserialize(CompactReader reader)
        {
            _srcCacheID = (string)reader.ReadObject();
            _srcCacheUniqueID = (string)reader.ReadObject();
            // If the stored value is null or is not a Hashtable, the client table becomes null and
            // no exception is thrown.
            _clientLst = reader.ReadObject() as Hashtable;
        }

        public void Serialize(CompactWriter writer)
        {
            writer.WriteObject(_srcCacheID);
            writer.WriteObject(_srcCacheUniqueID);
            writer.WriteObject(_clientLst);
        }

        #endregion
    }
}

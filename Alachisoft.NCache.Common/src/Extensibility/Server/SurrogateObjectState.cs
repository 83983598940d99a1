using System;

using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Common.Extensibility.Server
{
    /// <summary>
    /// State needed to rebuild a surrogate instance elsewhere. The field order in Serialize and
    /// Deserialize must match exactly.
    /// </summary>
    [Serializable]
    public class SurrogateObjectState : ICompactSerializable
    {
        /// <summary>
        /// Name of the index to be initialized
        /// </summary>
        public string IndexName { get; set; }

        /// <summary>
        /// Analyzer to be used by Lucene
        /// </summary>
        public object Analyzer { get; set; }

        /// <summary>
        /// ID of the client that requested the instance
        /// </summary>
        public string ClientID { get; set; }

        /// <summary>
        /// Is the surrogate instance active?
        /// </summary>
        public bool Active { get; set; }

        /// <summary>
        /// The type in string representation
        /// </summary>
        public string InstanceType { get; set; }

        /// <summary>
        /// Object UID associated with the instance at client side
        /// </summary>
        public string ObjectUID { get; set; }

        /// <summary>
        /// Either a client or a server type
        /// </summary>
        public SurrogateObjectStateType Type { get; set; }

        /// <summary>
        /// Open Mode of the index. Values of Lucene.Net.Index.OpenMode.
        /// </summary>
        public int OpenMode { get; set; }

        /// <summary>
        /// Configuration for processing Index dimensions (Used by Lucene.
        /// </summary>
        public object FacetsConfig { get; set; }


        #region ICompactSerializable Implementation

        public void Deserialize(CompactReader reader)
        {
            IndexName = reader.ReadString();

            Analyzer = reader.ReadObject();
            ClientID = reader.ReadString();
            Active = reader.ReadBoolean();
            InstanceType = reader.ReadString();
            ObjectUID = reader.ReadString();
            // The enum travels as a single byte, so its values must fit in 0 to 255.
            Type = (SurrogateObjectStateType)reader.ReadByte();
            OpenMode = reader.ReadInt32();
            // Analyzer and FacetsConfig are written as objects, so their types must themselves be
            // serializable by the compact writer.
            FacetsConfig = reader.ReadObject();
        }

        public void Serialize(CompactWriter writer)
        {
            writer.Write(IndexName);
            writer.WriteObject(Analyzer);
            writer.Write(ClientID);
            writer.Write(Active);
            writer.Write(InstanceType);
            writer.Write(ObjectUID);
            writer.Write((byte)Type);
            writer.Write(OpenMode);
            writer.WriteObject(FacetsConfig);
        }

        #endregion
    }
}

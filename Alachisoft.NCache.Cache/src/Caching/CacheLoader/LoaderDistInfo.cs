/*
 * Holds one dataset's loading state: the node it is assigned to, its loader status, the context
 * object the user's loader returned, whether it is loaded at startup or refreshed, and its refresh
 * preference. It writes itself to and reads itself from the compact serialization stream field by
 * field in a fixed order.
 */
using System;

using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;
using Alachisoft.NCache.Common.Net;
namespace Alachisoft.NCache.Caching.CacheLoader
{
    [Serializable]
    public class LoaderDistInfo : ICompactSerializable
    {
        /// <summary>
        /// Address of the node responsible for loading the given tag.
        /// </summary>
        public Address AssignedNode { get; set; }

        /// <summary>
        /// Set from what the user's loader returns after a load or refresh, and handed back to it
        /// on the next RefreshDataset and in GetDatasetsToRefresh.
        /// </summary>
        public object UserContext { get; set; }

        /// <summary>
        /// Status of the load operation for the given tags.
        /// </summary>
        public Common.Enum.LoaderStatus TagLoaderStatus { get; set; }


        /// <summary>
        /// True means the dataset is loaded through LoadDatasetOnStartup; false means it is
        /// refreshed through RefreshDataset.
        /// </summary>
        public bool ToLoad { get; set; }


        public bool RefreshOnce { get; set; }


        public Runtime.CacheLoader.RefreshPreference Preference { get; set; }

        /// <summary>
        /// ToLoad, RefreshOnce and Preference keep their default values until set.
        /// </summary>
        public LoaderDistInfo(Common.Enum.LoaderStatus tagLoaderStatus, Address assignedNode, object userContext)
        {

            TagLoaderStatus = tagLoaderStatus;
            AssignedNode = assignedNode;
            UserContext = userContext;
        }

        public override String ToString()
        {
            // Shows only the node and the status; a null node prints as empty.
            return "{ AssignedNode: " + AssignedNode?.ToString() + ", TagLoaderStatus: " + TagLoaderStatus.ToString() + " }";
        }


        #region [ICompactSerializable Implementation]
        /// <summary>
        /// Deserialize the object.
        /// </summary>
        /// <param name="reader"></param>
        public void Deserialize(CompactReader reader)
        {
            // Reads fields in exactly the order Serialize writes them, with both enums as Int32;
            // changing the order or a type on one side breaks reading of the other side's output.
            AssignedNode = reader.ReadObject() as Address;
            ToLoad = reader.ReadBoolean();
            RefreshOnce = reader.ReadBoolean();
            TagLoaderStatus = (Common.Enum.LoaderStatus)reader.ReadInt32();
            UserContext = reader.ReadObject();
            Preference = (Runtime.CacheLoader.RefreshPreference)reader.ReadInt32();
        }

        /// <summary>
        /// Serialize the object.
        /// </summary>
        /// <param name="writer"></param>
        public void Serialize(CompactWriter writer)
        {
            writer.WriteObject(AssignedNode);
            writer.Write(ToLoad);
            writer.Write(RefreshOnce);
            writer.Write((int)TagLoaderStatus);
            writer.WriteObject(UserContext);
            writer.Write((int)Preference);
        }
        #endregion
    }
}

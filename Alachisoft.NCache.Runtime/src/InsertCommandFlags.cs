namespace Alachisoft.NCache.Runtime.BinaryProtocol
{
    /// <summary>
    /// Insert flags outgrow a byte, so these are ints; a value combining them needs at least 27
    /// bits, e.g. DATA | CLIENT_ID = 0x2000080.
    /// </summary>
    public class InsertCommandFlags : Flags
    {
        /// <summary>
        /// <remarks>Set this bit before writing command Flags</remarks>
        /// <example>"commandflagmap": 64</example>
        /// </summary>
        public const int FLAGMAP = 0x40;

        /// <summary>
        /// <remarks>Set this bit if Data is present</remarks>
        /// <example>"data": 128</example> 
        /// </summary>
        public const int DATA = 0x80;

        /// <summary>
        /// <remarks>Set this bit if Absolute Expiration is present</remarks>
        /// <example>"absexp": 256</example> 
        /// </summary>
        public const int ABSOLUTE_EXPIRATION = 0x100;

        /// <summary>
        /// <remarks>Set this bit if Sliding Expiration is present</remarks>
        /// <example>"slexp": 512</example> 
        /// </summary>
        public const int SLIDING_EXPIRATION = 0x200;

        /// <summary>
        /// <remarks>Set this bit if Query Info is present</remarks>
        /// <example>"qinfo": 1024</example> 
        /// </summary>
        public const int QUERY_INFO = 0x400;

        /// <summary>
        /// <remarks>Set this bit if Group or SubGroup or both are present</remarks>
        /// <example>"group": 2048</example> 
        /// </summary>
        public const int GROUP = 0x800;

        /// <summary>
        /// <remarks>Set this bit if Type Name is present</remarks>
        /// <example>"typename": 4096</example> 
        /// </summary>
        public const int TYPE_NAME = 0x1000;

        /// <summary>
        /// <remarks>Set this bit if Write-Thru Options are present</remarks>
        /// <example>"wtoptions": 8192</example>
        /// </summary>
        public const int WRITETHRU_OPTIONS = 0x2000;

        /// <summary>
        /// <remarks>Set this bit if a Dependency is present</remarks>
        /// <example>"alldep": 16384</example>
        /// </summary>
        public const int DEPENDENCY = 0x4000;
        
        /// <summary>
        /// <remarks>Set this bit if a Sync Dependency is present</remarks>
        /// <example>"alldep": 32768</example>
        /// </summary>
        public const int SYNC_DEPENDENCY = 0x8000;

        /// <summary>
        /// <remarks>Set this bit if an Item Priority is present</remarks>
        /// <example>"alldep": 65536</example>
        /// </summary>
        public const int ITEM_PRIORITY = 0x10000;

        /// <summary>
        /// <remarks>Set this bit if Callback Type is present</remarks>
        /// <example>"cptype": 131072</example>
        /// </summary>
        public const int CALLBACK_TYPE = 0x20000;

        /// <summary>
        /// <remarks>Set this bit if Dataflags for Remove Callback are present</remarks>
        /// <example>"rfilter": 262144</example>
        /// </summary>
        public const int REMOVE_CALLBACK_FILTER = 0x40000;

        /// <summary>
        /// <remarks>Set this bit if Dataflags for Update Callback are present</remarks>
        /// <example>"ufilter": 524288</example>
        /// </summary>
        public const int UPDATE_CALLBACK_FILTER = 0x80000;

        /// <summary>
        /// <remarks>Set this bit if Resync Cache Item Option and Resync Provider Name are present</remarks>
        /// <example>"resync": 1048576</example>
        /// </summary>
        public const int RESYNC_PROVIDER_NAME = 0x100000;
        
        /// <summary>
        /// <remarks>Set this bit if Resync Date of Expired Item is present</remarks>
        /// <example>"resync": 2097152</example>
        /// </summary>
        public const int RESYNC_EXPIRED = 0x200000;

        /// <summary>
        /// <remarks>Set this bit if Item Update Callback is present</remarks>
        /// <example>"item-update": 4194304</example>
        /// </summary>
        public const int ITEM_UPDATE_CALLBACK = 0x400000;

        /// <summary>
        /// <remarks>Set this bit if Item Remove Callback is present</remarks>
        /// <example>"item-remove": 8388608</example>
        /// </summary>
        public const int ITEM_REMOVE_CALLBACK = 0x800000;

        /// <summary>
        /// <remarks>Set this bit if Data Source Item Callback is present</remarks>
        /// <example>"ds-item-callback": 16777216</example>
        /// </summary>
        public const int DS_ITEM_CALLBACK = 0x1000000;

        /// <summary>
        /// <remarks>Set this bit if ClientId is present.</remarks>
        /// <example>"client": 33554432</example>
        /// </summary>
        public const int CLIENT_ID = 0x2000000;

        /// <summary>
        /// <remarks>Set this bit if query info is encrypted. </remarks>
        /// </summary>
        public const int QUERY_INFO_ENCRYPTED = 0x4000000;
    }
}

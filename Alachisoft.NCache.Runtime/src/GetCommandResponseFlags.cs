namespace Alachisoft.NCache.Runtime.BinaryProtocol
{
    /// <summary>
    /// VALUE through LOCK_DATE reach 0x400, so response flags must be held in an int, not the byte
    /// used by the base bits.
    /// </summary>
    public class GetCommandResponseFlags : Flags
    {
        /// <summary>
        /// <remarks>Set this bit before writing command Flags</remarks>
        /// <example>"commandflagmap": 64</example>
        /// </summary>
        public const int FLAGMAP = 0x40;

        /// <summary>
        /// <remarks>Set this bit if Value is present</remarks>
        /// <example>"value": 128</example>
        /// </summary>
        public const int VALUE = 0x80;

        /// <summary>
        /// <remarks>Set this bit if ENTRYTYPE is present</remarks>
        /// <example>"entrytype": 256</example>
        /// </summary>
        public const int ENTRYTYPE = 0x100;

        /// <summary>
        /// <remarks>Set this bit if LOCK ID is present</remarks>
        /// <example>"lockid": 512</example>
        /// </summary>
        public const int LOCK_ID = 0x200;

        /// <summary>
        /// <remarks>Set this bit if LOCK DATE is present</remarks>
        /// <example>"lockdate": 1024</example>
        /// </summary>
        public const int LOCK_DATE = 0x400;
    }
}

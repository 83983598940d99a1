namespace Alachisoft.NCache.Runtime.BinaryProtocol
{
    /// <summary>
    /// Both bits here still fit in a byte, so the whole Get request flag set stays byte-sized.
    /// </summary>
    public class GetCommandFlags : Flags
    {
        /// <summary>
        /// <remarks>Set this bit before writing command Flags</remarks>
        /// </summary>
        public const byte FLAGMAP = 0x40;

        /// <summary>
        /// <remarks>Set this bit if read-thru options is present</remarks>
        /// <example>"rtoptions": 128</example>
        /// </summary>
        public const byte READTHRU_OPTIONS = 0x80;
    }
}

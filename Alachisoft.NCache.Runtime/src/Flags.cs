namespace Alachisoft.NCache.Runtime.BinaryProtocol
{
    /// <summary>
    /// Base bit values shared by every command flag set; subclasses start their own bits at 0x40 so
    /// the six low bits never collide.
    /// </summary>
    public class Flags
    {
        /// <summary>
        /// <remarks>Set this bit if RequestId is present</remarks>
        /// <example>"requestid": 1</example>
        /// </summary>
        public const byte REQUESTID = 1;

        /// <summary>
        /// <remarks>Set this bit if CommandId is present</remarks>
        /// <example>"commandid": 2</example>
        /// </summary>
        public const byte COMMANDID = 2;

        /// <summary>
        /// <remarks>Set this bit if Method Overload to use is present</remarks>
        /// <example>"methodoverload": 4</example>
        /// </summary>
        public const byte METHOD_OVERLOAD = 4;

        /// <summary>
        /// <remarks>Set this bit if Pessimistic Lock Info is present</remarks>
        /// <example>"pessimisticlock": 8</example>
        /// </summary>
        public const byte PESSIMISTIC_LOCK_INFO = 8;

        /// <summary>
        /// <remarks>Set this bit if Serialized Key is present</remarks>
        /// <example>"serializedkey": 16</example>
        /// </summary>
        public const byte KEY = 16;

        /// <summary>
        /// <remarks>Set this bit if Version certificate is present </remarks>
        /// <example>"certversion": 32</example>
        /// </summary>
        public const byte VERSION = 32;
    }
}

namespace Alachisoft.NGroups.Blocks
{
    /// <summary>How many replies a call to several members waits for.</summary>
    public static class GroupRequest
    {
        public const byte GET_FIRST = 1;
        public const byte GET_ALL = 2;
        public const byte GET_MAJORITY = 3;
        public const byte GET_ABS_MAJORITY = 4;
        public const byte GET_NONE = 6;
    }
}

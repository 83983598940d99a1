/*
 * Groups a status, a message and a path as mutable public fields of a value type.
 */
namespace Alachisoft.NCache.PremiseProvider.Utility
{
    public struct ConnectionStatus
    {
        public string Status;
        public string Message;
        public string path;
    }
}

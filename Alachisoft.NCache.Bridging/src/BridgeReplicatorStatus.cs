/*
 * Integer connection-state codes and byte codes for active or passive role.
 */
namespace Alachisoft.NCache.Bridging
{
    class BridgeReplicatorStatus
    {
        public const int DISCONNECTED = 1;
        public const int CONNECTED = 2;
        public const byte Active = 1;
        public const byte Passive = 2;
    }
}

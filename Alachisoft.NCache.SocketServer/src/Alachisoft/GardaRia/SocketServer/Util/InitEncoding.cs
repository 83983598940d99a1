/*
 * Holds one internal static method whose empty body performs no action.
 */
namespace Alachisoft.GardaRia.SocketServer.Util
{
    sealed internal class InitEncoding
    {
        internal static void InitializeFromConfig()
        {
        }
    }
}

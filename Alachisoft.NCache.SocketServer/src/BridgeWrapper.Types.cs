namespace Alachisoft.NCache.SocketServer
{
    /// <summary>
    /// The socket server's figures a command executer is given to keep (its clients, bytes, requests).
    /// A bridge's connections keep none, so nothing is read from it yet.
    /// </summary>
    public class SocketServerStats
    {
    }

    /// <summary>
    /// The kinds of notifications a client registers for on what its commands run on. A bridge's
    /// connections register none, so no kind is named yet.
    /// </summary>
    public enum NotificationsType
    {
    }
}

// Stand-in for the in-house WebConsole library (no registry serves it): the client, connection and
// web process that the next console line belongs to.
namespace WebConsole.Models
{
    public static class Details
    {
        public static string clientId;
        public static string connectionId;
        public static string webProcessId;
    }
}

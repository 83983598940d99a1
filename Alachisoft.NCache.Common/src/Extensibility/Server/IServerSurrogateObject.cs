namespace Alachisoft.NCache.Common.Extensibility.Server
{
    /// <summary>
    /// Server side of a remote object.
    /// </summary>
    public interface IServerSurrogateObject : ISurrogateObject
    {
    }
}

namespace Alachisoft.NCache.Common.Extensibility.Client
{
    /// <summary>
    /// Client side of a remote object.
    /// </summary>
    public interface IClientSurrogateObject : ISurrogateObject
    {
    }
}

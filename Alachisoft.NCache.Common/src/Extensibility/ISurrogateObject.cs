namespace Alachisoft.NCache.Common.Extensibility
{
    /// <summary>
    /// An object that stands for another on the other side of a module call.
    /// </summary>
    public interface ISurrogateObject
    {
    }
}

namespace Alachisoft.NCache.Common.Licensing
{
    /// <summary>Base of the JSON bodies sent to the licensing service.</summary>
    public class WebRequestBase
    {
    }
}

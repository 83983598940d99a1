namespace Alachisoft.NCache.Common.Licensing
{
    /// <summary>Base of the JSON replies received from the licensing service.</summary>
    public class WebResponseBase
    {
    }
}

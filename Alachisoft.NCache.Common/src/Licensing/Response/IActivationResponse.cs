namespace Alachisoft.NCache.Common.Licensing.Response
{
    /// <summary>A reply that activates: the authentication code it issued and its message to the user.</summary>
    public interface IActivationResponse
    {
        string AuthCode { get; set; }
        string Message { get; set; }
    }
}

namespace Alachisoft.NCache.Common.Extensibility.Client.RPC
{
    /// <summary>
    /// What a remote call addresses on the server object.
    /// </summary>
    public enum TargetType
    {
        ObjectCreation,
        ObjectInstanceCall,
        PropertyGetter,
        PropertySetter
    }
}

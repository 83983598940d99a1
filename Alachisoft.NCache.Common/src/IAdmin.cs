namespace Alachisoft.NCache.Common
{
    /// <summary>An account of the security settings (user, group or gMSA user), found by its id.</summary>
    public interface IAdmin
    {
        string Id { get; }

        string DN { get; set; }
    }
}

namespace Alachisoft.NCache.Config.Dom
{
    /// <summary>The types a cache's configuration shares between .NET and Java clients.</summary>
    public class DataSharing
    {
        public Type[] Types { get; set; }
    }
}

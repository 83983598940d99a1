namespace Alachisoft.NCache.Config.Dom
{
    /// <summary>A type-argument handler of a generic compact class: the compact classes it registers.</summary>
    public class GenericArgumentType
    {
        public CompactClass[] GenericArgsCompactTypes { get; set; }
    }
}

namespace Alachisoft.NCache.Common.Extensibility.Server
{
    /// <summary>
    /// Kind of index object a surrogate state restores; sent as one byte.
    /// </summary>
    public enum SurrogateObjectStateType : byte
    {
        Taxonomy,
        Facet
    }
}

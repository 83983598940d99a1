namespace Alachisoft.NCache.Common.Util
{
    /// <summary>The language the user code of a cache (loaders, providers) is written in.</summary>
    public enum LanguageContext
    {
        DOTNET,
        JAVA,
        JSON
    }
}

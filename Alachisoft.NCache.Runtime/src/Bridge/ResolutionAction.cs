/*
 * The two outcomes a conflict resolver may return for an item.
 */
namespace Alachisoft.NCache.Runtime.Bridge
{
    public enum ResolutionAction
    {
        KeepExistingValue,
        ReplaceExistingValue
    }
}

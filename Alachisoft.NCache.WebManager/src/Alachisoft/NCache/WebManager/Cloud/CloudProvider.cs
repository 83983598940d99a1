/*
 * Identifies the hosting cloud, each member having an explicit numeric value.
 */
namespace Alachisoft.NCache.WebManager.Cloud
{
    public enum CloudProvider
    {
        None = 0,
        Azure = 1,
        Aws = 2
    }
}

/*
 * Exposes the base persister's Load and StoreOrOverWrite publicly, hiding the base members with
 * new and passing each call straight through to them.
 */
using Alachisoft.NCache.Extensibility.Module;

namespace Alachisoft.NCache.Automation.Misc
{
    public class MetaInfoPersistor : DistributionMapPersisterBase
    {
        public MetaInfoPersistor()
        {
        }
        new public T Load<T>(string filePath)
        {
            return base.Load<T>(filePath);
        }

        new public bool StoreOrOverWrite<T>(T info)
        {
            return base.StoreOrOverWrite<T>(info);

        }
    }
}

/*
 * Converts a cache's definition between the old flat Dom.CacheServerConfig and the nested
 * CacheServerConfig with its CacheSettings sections. Either direction returns null for null input.
 * Only name, in-proc flag, logging, cleanup interval, storage, topology, cluster settings,
 * modules, persistence, loader, backing source, expiration, bridge and security carry over; other
 * sections stay unset. Sections are assigned rather than rebuilt, so both objects hold the same
 * section instances.
 */
using Alachisoft.NCache.Config.Dom;

namespace Alachisoft.NCache.Config.NewDom
{
    /// <summary>Turns a cache's definition from one form into the other.</summary>
    public static class DomHelper
    {
        public static CacheServerConfig convertToNewDom(Dom.CacheServerConfig oldDom)
        {
            if (oldDom == null) return null;
            // The new object's constructor fills CacheSettings, its Cleanup and its CacheTopology
            // with defaults, so the assignments below need no null checks.
            CacheServerConfig newDom = new CacheServerConfig { Name = oldDom.Name };
            newDom.CacheSettings.InProc = oldDom.InProc;
            newDom.CacheSettings.Log = oldDom.Log;
            newDom.CacheSettings.Cleanup.Interval = oldDom.CleanInterval;
            newDom.CacheSettings.Storage = oldDom.Storage;
            newDom.CacheSettings.CacheTopology.Topology = oldDom.Topology;
            newDom.CacheSettings.CacheTopology.ClusterSettings = oldDom.Cluster;
            newDom.CacheSettings.Modules = oldDom.Modules;
            newDom.CacheSettings.DataPersistence = oldDom.DataPersistence;
            newDom.CacheSettings.CacheLoader = oldDom.CacheLoader;
            newDom.CacheSettings.BackingSource = oldDom.BackingSource;
            newDom.CacheSettings.ExpirationPolicy = oldDom.ExpirationPolicy;
            newDom.CacheSettings.Bridge = oldDom.Bridge;
            newDom.CacheSettings.Security = oldDom.Security;
            return newDom;
        }

        public static Dom.CacheServerConfig convertToOldDom(CacheServerConfig newDom)
        {
            if (newDom == null) return null;
            // A definition without settings reads as the defaults, so none of the property reads
            // below fail.
            CacheServerConfigSetting settings = newDom.CacheSettings ?? new CacheServerConfigSetting();
            // An absent Log, Storage, Modules or ExpirationPolicy becomes a fresh default, and an
            // absent Cleanup gives its default interval of 15. Topology, cluster settings and the
            // other sections stay null.
            return new Dom.CacheServerConfig
            {
                Name = newDom.Name,
                InProc = settings.InProc,
                Log = settings.Log ?? new Log(),
                CleanInterval = settings.Cleanup?.Interval ?? new Cleanup().Interval,
                Storage = settings.Storage ?? new Dom.Storage(),
                Topology = settings.CacheTopology?.Topology,
                Cluster = settings.CacheTopology?.ClusterSettings,
                Modules = settings.Modules ?? new Modules(),
                DataPersistence = settings.DataPersistence,
                CacheLoader = settings.CacheLoader,
                BackingSource = settings.BackingSource,
                ExpirationPolicy = settings.ExpirationPolicy ?? new ExpirationPolicy(),
                Bridge = settings.Bridge,
                Security = settings.Security
            };
        }
    }
}

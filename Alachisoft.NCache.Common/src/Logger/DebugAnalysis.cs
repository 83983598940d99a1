using System.Configuration;

namespace Alachisoft.NCache.Common.Logger
{
    /// <summary>Debugging switches of the bridge link, read from the application settings.</summary>
    public static class DebugAnalysis
    {
        /// <summary>Setting "EnableDetailLogging": log every operation sent over a bridge link.</summary>
        public static bool EnableDetailLogging
        {
            get
            {
                bool enabled;
                return bool.TryParse(ConfigurationManager.AppSettings["EnableDetailLogging"], out enabled) && enabled;
            }
        }

        /// <summary>Setting "WANDelay.&lt;cache&gt;": milliseconds to hold each batch sent to that cache, 0 if unset.</summary>
        public static int WANDELAY(string cacheName)
        {
            int delay;
            int.TryParse(ConfigurationManager.AppSettings["WANDelay." + cacheName], out delay);
            return delay;
        }
    }
}

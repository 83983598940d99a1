using System.Configuration;

namespace Alachisoft.NCache.Common.Util
{
    /// <summary>Reads how long a graceful bridge shutdown may take.</summary>
    public static class GracefulTimeout
    {
        /// <summary>
        /// Overrides the timeout and block interval (seconds) with the settings
        /// "NBridgeServer.GracefulShutdownTimeout" and "NBridgeServer.BlockClientsOnShutdownTimeout"
        /// when they hold positive numbers.
        /// </summary>
        /// <returns>A note for the log when a setting could not be used; otherwise null.</returns>
        public static string GetBridgeGracefulShutDownTimeout(ref int timeout, ref int blockInterval)
        {
            string note = null;
            note = Read("NBridgeServer.GracefulShutdownTimeout", ref timeout, note);
            note = Read("NBridgeServer.BlockClientsOnShutdownTimeout", ref blockInterval, note);
            return note;
        }

        private static string Read(string name, ref int value, string note)
        {
            string setting = ConfigurationManager.AppSettings[name];
            if (string.IsNullOrEmpty(setting)) return note;
            int parsed;
            if (int.TryParse(setting, out parsed) && parsed > 0)
            {
                value = parsed;
                return note;
            }
            return (note == null ? "" : note + " ") + "Invalid value of " + name + ": '" + setting + "'; " + value + " seconds is used.";
        }
    }
}

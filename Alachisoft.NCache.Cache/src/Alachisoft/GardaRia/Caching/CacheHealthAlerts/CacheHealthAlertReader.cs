/*
 * Finds the health-alert settings file and reads it into a HealthAlerts object, returning a
 * default object when reading fails. The constructor fixes the file path once, and each
 * LoadConfiguration call reads the file again.
 */
using System;
using System.Collections.Generic;
using Alachisoft.GardaRia.Common.Configuration;
using System.IO;

namespace Alachisoft.GardaRia.Caching.CacheHealthAlerts
{
    public class CacheHealthAlertReader
    {
        private const string configName ="alerts.xml";
        private string installPath;
        private string filePath;
        public CacheHealthAlertReader()
        {
            installPath = Path.Combine(Common.AppUtil.InstallDir, "config");

            // When the install directory has no config folder, the file is looked for in the
            // process's current working directory.
            if (!Directory.Exists(installPath))
            {
                installPath = System.Environment.CurrentDirectory;
            }
            filePath = Path.Combine(installPath, configName); 
        }

      
        internal Alachisoft.GardaRia.Config.Dom.HealthAlerts LoadConfiguration()
        {
            try
            {
                ConfigurationBuilder builder = new ConfigurationBuilder(filePath);
                builder.RegisterRootConfigurationObject(typeof(Alachisoft.GardaRia.Config.Dom.HealthAlerts));
                builder.ReadConfiguration();

                Alachisoft.GardaRia.Config.Dom.HealthAlerts[] arr = new Alachisoft.GardaRia.Config.Dom.HealthAlerts[builder.Configuration.Length];
                builder.Configuration.CopyTo(arr, 0);
                // Only the first root object read is returned; if none were read, indexing fails
                // and the catch below returns a default.
                return arr[0];
               
            }
            catch (Exception)
            {
                return new Alachisoft.GardaRia.Config.Dom.HealthAlerts();
               
            }
        }

      
    }
}

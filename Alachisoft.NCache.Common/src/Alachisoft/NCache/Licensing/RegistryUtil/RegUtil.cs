using System;
using System.IO;
using System.Xml.Serialization;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Licensing.DOM;

namespace Alachisoft.NCache.Licensing.RegistryUtil
{
    /// <summary>
    /// The machine's registration store, kept in the install folder's config directory:
    /// registration.xml holds the registration record and cloud.info the cloud activation record.
    /// </summary>
    public static class RegUtil
    {
        private static readonly object s_lock = new object();
        private static LicenseProperties s_licenseProperties;

        private static string ConfigDir => Path.Combine(AppUtil.InstallDir, "config");
        private static string PropertiesFile => Path.Combine(ConfigDir, "registration.xml");
        private static string CloudFile => Path.Combine(ConfigDir, "cloud.info");

        /// <summary>Edition ids of the server and the client installation: their slots in the evaluation data.</summary>
        public const int ServerEditionId = 1;
        public const int ClientEditionId = 7;

        /// <summary>Folder and file names of the evaluation data's copy in isolated storage.</summary>
        public const string IsolatedStorageDirectoryName = "evaluation";
        public const string ServerIsolatedStorageFileName = "server.dat";
        public const string ClientIsolatedStorageFileName = "client.dat";

        /// <summary>The registered product's version as one number of its digits (5.3.1 gives 531); 0 when none is registered.</summary>
        public static int ProductVersion
        {
            get
            {
                string version = LicenseProperties.Product?.Version ?? string.Empty;
                int.TryParse(new string(Array.FindAll(version.ToCharArray(), char.IsDigit)), out int number);
                return number;
            }
        }

        /// <summary>The registration record; read from the store on first use.</summary>
        public static LicenseProperties LicenseProperties
        {
            get
            {
                lock (s_lock)
                {
                    if (s_licenseProperties == null) LoadRegistry();
                    return s_licenseProperties;
                }
            }
            set
            {
                lock (s_lock) s_licenseProperties = value;
            }
        }

        /// <summary>Reads the registration record again; an empty record when none is stored.</summary>
        public static void LoadRegistry()
        {
            lock (s_lock)
            {
                if (!File.Exists(PropertiesFile))
                {
                    s_licenseProperties = new LicenseProperties();
                    return;
                }
                using (var stream = File.OpenRead(PropertiesFile))
                    s_licenseProperties = (LicenseProperties)new XmlSerializer(typeof(LicenseProperties)).Deserialize(stream);
                s_licenseProperties.UserInfo ??= new UserInfo();
            }
        }

        /// <summary>Writes the registration record to the store; throws when the store cannot be written.</summary>
        public static void Save()
        {
            lock (s_lock)
            {
                LicenseProperties properties = LicenseProperties;
                Directory.CreateDirectory(ConfigDir);
                using (var stream = File.Create(PropertiesFile))
                    new XmlSerializer(typeof(LicenseProperties)).Serialize(stream, properties);
            }
        }

        /// <summary>Stores the installation's code in the registration record, as it is stored now (the record read earlier may be stale).</summary>
        public static void UpdateInstallCode(string installCode)
        {
            lock (s_lock)
            {
                LoadRegistry();
                LicenseProperties properties = LicenseProperties;
                properties.Product ??= new Product();
                properties.Product.InstallCode = installCode;
                Save();
            }
        }

        /// <summary>The registered install type (e.g. Enterprise, docker); empty when none is registered.</summary>
        public static string GetInstallType()
        {
            return LicenseProperties.Product?.InstallType?.Trim() ?? string.Empty;
        }

        /// <summary>The registered install type as the licensing tools compare it.</summary>
        public static string GetCompatibleInstallTypeFormatted()
        {
            return GetInstallType();
        }

        /// <summary>The stored cloud activation record; null when none is stored.</summary>
        public static string CloudRegistryInfo
        {
            get => File.Exists(CloudFile) ? File.ReadAllText(CloudFile) : null;
            set
            {
                Directory.CreateDirectory(ConfigDir);
                File.WriteAllText(CloudFile, value ?? string.Empty);
            }
        }
    }
}

/*
 * Keeps the usage marker outside Kubernetes as one encrypted file in AppUtil's usage report
 * directory, named after the host with a leading dot. The storeName argument is not used, so every
 * store name maps to the same file. Write serializes the marker to JSON, encrypts it, overwrites
 * the file and then tries to mark it hidden. Read returns null when the file is missing or blank,
 * or when it cannot be decrypted or parsed.
 */
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Hosting.Service.Metering.Kubernetes;
using Alachisoft.NCache.Hosting.Service.Metering.Usage;
using System;
using System.IO;
using System.Text;
using System.Text.Json;

namespace Alachisoft.NCache.HostingService.Metering.Misc
{
    public class NCacheUsageReportStore : IUsageReportingStore
    {  
        private readonly string _linuxInstallationDirectory = string.Empty;
        private readonly string _fileName = string.Empty;
        private string _vmFullName = string.Empty;
        public NCacheUsageReportStore()
        {
            _vmFullName = System.Net.Dns.GetHostName(); 
            // Example: host "node1" gives ".node1", while a name that already starts with a dot is
            // kept as is.
            _fileName = _vmFullName.StartsWith(".")?_vmFullName : "." + _vmFullName;
            _linuxInstallationDirectory = AppUtil.UsageReportDirectory;
        }

        public UsageMarker Read(string storeName)
        {
            string filePath = GetFilePath();
            if (!File.Exists(filePath))
                return null;

            string hiddenContent = File.ReadAllText(filePath, Encoding.UTF8);

            if (string.IsNullOrWhiteSpace(hiddenContent))
                return null;

            try
            {
                string decryptedJson = EncryptionUtil.DecryptKey(hiddenContent, false);

                if (string.IsNullOrEmpty(decryptedJson))
                    return null;

                return JsonSerializer.Deserialize<UsageMarker>(decryptedJson);
            }
            catch (Exception)
            {
                // Decryption and parse failures read as "no marker"; file read errors above are
                // not caught.
                return null;
            }
        }

        public void Write(string storeName, UsageMarker marker)
        {
            if (marker == null)
                return;

            string filePath = GetFilePath();

            // Creates the directory on first write. Errors from creating the directory or writing
            // the file propagate to the caller.
            if (!Directory.Exists(_linuxInstallationDirectory))
            {
                Directory.CreateDirectory(_linuxInstallationDirectory);
            }

            string json = JsonSerializer.Serialize(marker);

            string encryptedContent = EncryptionUtil.EncryptKey(json, false);

            File.WriteAllText(filePath, encryptedContent, Encoding.UTF8);

            try
            {
                // Only PlatformNotSupportedException is ignored here, and by then the file has
                // already been written.
                File.SetAttributes(filePath,File.GetAttributes(filePath) | FileAttributes.Hidden); 
            }
            catch (PlatformNotSupportedException) {}
        }

        private string GetFilePath()
        {
            return Path.Combine(_linuxInstallationDirectory  , _fileName);
        }
    }
}

using System;
using System.IO;
using System.Net.Security;
using System.Security.Authentication;
using System.Xml.Linq;

namespace Alachisoft.NCache.Common.Communication.Secure
{
    /// <summary>
    /// TLS settings of this node, kept in the install folder's config/tls.ncconf:
    /// &lt;tls-configuration&gt; with child elements Enable, IsMutualTls, LeafCertPath, Password and
    /// ProtocolVersion. The file is read on every access, so a change applies at once; a missing
    /// file means TLS is off, and an unreadable one throws.
    /// </summary>
    public static class SslConfiguration
    {
        private const string RootElement = "tls-configuration";

        private static string ConfigFilePath => Path.Combine(AppUtil.InstallDir, "config", "tls.ncconf");

        public static bool SslConnectionEnabled => Flag("Enable");

        /// <summary>Set by a process that connects to other nodes as their client (a cache to its bridge).</summary>
        public static bool IsClient { get; set; }

        public static bool IsMutualTls => SslConnectionEnabled && Flag("IsMutualTls");

        /// <summary>Configured custom leaf certificate; empty when the node uses its provisioned leaf.</summary>
        public static string LeafCertPath => Value("LeafCertPath");

        public static string LeafCertPassword => Value("Password");

        public static SslProtocols SslProtocols => ParseProtocolVersion(Value("ProtocolVersion"));

        public static EncryptionPolicy EncryptionPolicy => EncryptionPolicy.RequireEncryption;

        /// <summary>True when the path is set to something other than blanks.</summary>
        public static bool IsConfiguredPath(string path) => !string.IsNullOrWhiteSpace(path);

        /// <summary>"tls12" and "tls13" pin that version; "auto", blank or anything else leaves the choice to the system.</summary>
        public static SslProtocols ParseProtocolVersion(string protocolVersion)
        {
            switch ((protocolVersion ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "tls12": return SslProtocols.Tls12;
                case "tls13": return SslProtocols.Tls13;
                default: return SslProtocols.None;
            }
        }

        /// <summary>
        /// Writes the node's TLS settings. Without <paramref name="forceAgentConfigWrite"/> an
        /// existing file is updated but none is created.
        /// </summary>
        public static void UpdatingFileTLSElements(bool enable, bool enableMutualTLS, string leafCertificatePath, string leafCertificatePassword, string protocolVersion, bool forceAgentConfigWrite)
        {
            string path = ConfigFilePath;
            if (!forceAgentConfigWrite && !File.Exists(path))
                return;

            var doc = new XElement(RootElement,
                new XElement("Enable", enable),
                new XElement("IsMutualTls", enable && enableMutualTLS),
                new XElement("LeafCertPath", IsConfiguredPath(leafCertificatePath) ? leafCertificatePath.Trim() : string.Empty),
                new XElement("Password", leafCertificatePassword ?? string.Empty),
                new XElement("ProtocolVersion", string.IsNullOrWhiteSpace(protocolVersion) ? "auto" : protocolVersion.Trim()));

            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temporary = path + ".tmp-" + Guid.NewGuid().ToString("N");
            doc.Save(temporary);
            File.Move(temporary, path, overwrite: true);
        }

        /// <summary>Removes the node's TLS settings, which turns TLS off.</summary>
        public static void UnRegisterTLSElements()
        {
            File.Delete(ConfigFilePath);
        }

        private static bool Flag(string name)
        {
            return bool.TryParse(Value(name), out bool value) && value;
        }

        private static string Value(string name)
        {
            string path = ConfigFilePath;
            if (!File.Exists(path))
                return string.Empty;

            XElement root = XDocument.Load(path).Root;
            foreach (XElement element in root.Elements())
            {
                if (string.Equals(element.Name.LocalName, name, StringComparison.OrdinalIgnoreCase))
                    return element.Value.Trim();
            }
            return string.Empty;
        }
    }
}

/*
 * Maps the alerts section of a cache's settings into objects: an e-mail block with the SMTP
 * settings and recipients, and a set of flags, one per cache event. Properties marked
 * ConfigurationSection correspond to child elements, and properties marked ConfigurationAttribute
 * correspond to attributes of their element. The property names do not always match the attribute
 * names.
 */
using System;
using Alachisoft.NCache.Common.Configuration;

namespace Alachisoft.NCache.Config.Dom
{
    /// <summary><c>&lt;alerts&gt;</c> of a cache's settings: the e-mail alerts and the events they are sent for.</summary>
    [Serializable]
    public class AlertsNotifications
    {
        /// <summary>
        /// Filled from the child element email-notification.
        /// </summary>
        [ConfigurationSection("email-notification")]
        public EmailNotifications EMailNotifications { get; set; }

        [ConfigurationSection("alerts-types")]
        public AlertsTypes AlertsTypes { get; set; }
    }

    /// <summary>The SMTP server, sender and recipients of the e-mail alerts; the password is stored encrypted.</summary>
    [Serializable]
    public class EmailNotifications
    {
        [ConfigurationAttribute("email-notification-enabled")]
        public bool EmailNotificationEnabled { get; set; }

        [ConfigurationAttribute("sender")]
        public string Sender { get; set; }

        [ConfigurationAttribute("smtp-server")]
        public string SmtpServer { get; set; }

        /// <summary>
        /// Held as an int, so the attribute must be a whole number to be read into it.
        /// </summary>
        [ConfigurationAttribute("smtp-port")]
        public int SmtpPort { get; set; }

        /// <summary>
        /// Named TLS, but read from and written to the attribute "ssl".
        /// </summary>
        [ConfigurationAttribute("ssl")]
        public bool TLS { get; set; }

        /// <summary>
        /// A free string; nothing in this class restricts which protocols it may name.
        /// </summary>
        [ConfigurationAttribute("security-protocol")]
        public string SecurityProtocol { get; set; }

        [ConfigurationAttribute("authentication")]
        public bool Authentication { get; set; }

        [ConfigurationAttribute("sender-login")]
        public string Login { get; set; }

        [ConfigurationAttribute("sender-password")]
        public string Password { get; set; }

        /// <summary>
        /// Each recipient element becomes one entry of the array.
        /// </summary>
        [ConfigurationSection("recipient")]
        public NotificationRecipient[] Recipients { get; set; }
    }

    [Serializable]
    public class NotificationRecipient
    {
        [ConfigurationAttribute("id")]
        public string ID { get; set; }
    }

    /// <summary>The cache events an alert is sent for.</summary>
    [Serializable]
    public class AlertsTypes
    {
        [ConfigurationAttribute("cache-stop")]
        public bool CacheStop { get; set; }

        [ConfigurationAttribute("cache-start")]
        public bool CacheStart { get; set; }

        [ConfigurationAttribute("node-left")]
        public bool NodeLeft { get; set; }

        [ConfigurationAttribute("node-joined")]
        public bool NodeJoined { get; set; }

        /// <summary>
        /// Named StartTransferStarted, but bound to the attribute "state-transfer-started".
        /// </summary>
        [ConfigurationAttribute("state-transfer-started")]
        public bool StartTransferStarted { get; set; }

        [ConfigurationAttribute("cache-size")]
        public bool CacheSize { get; set; }

        /// <summary>
        /// Like the other flags, this turns on alerts for one event: here, when partial
        /// connectivity is detected.
        /// </summary>
        [ConfigurationAttribute("partial-connectivity-detected")]
        public bool PartialConnectivityDetected { get; set; }
    }
}

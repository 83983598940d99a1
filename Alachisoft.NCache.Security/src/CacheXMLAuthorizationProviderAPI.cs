/*
 * Answers cache-user questions straight from the XML file at
 * SecurityConfiguration.ConfigurationPathAPI, loading it afresh on every call. XmlResolver is set
 * to null so external resources the file references are not fetched. The constructor and
 * AuthorizeAPI match a cache-config element by its exact 'name' attribute and read a 'security'
 * child directly under it. AuthorizeCacheUser and AuthorizeGmsaUserViaXML instead match
 * 'cache-name' ignoring case and look for 'security' inside 'cache-settings'. The constructor and
 * AuthorizeAPI also record what they read in static fields shared by every instance.
 */
using System;
using System.Xml;
using System.Collections;
using System.Security.Principal;
using System.Linq;
using Alachisoft.NCache.Runtime.Exceptions;
using Alachisoft.NCache.Common;
using System.Globalization;

namespace Alachisoft.NCache.Security
{
    public class CacheXMLAuthorizationProviderAPI : IAuthorizationProvider
    {
        /// <summary>
        /// Written by the constructor and AuthorizeAPI. The constructor only ever sets it to true,
        /// and AuthorizeAPI sets it to false when it fails.
        /// </summary>
        public static bool securityEnabled = false;
        public static string LDAP = "";
        /// <summary>
        /// Set only by the constructor, from the security element's 'port' attribute.
        /// </summary>
        public static int Port = 0;
        /// <summary>
        /// Maps a lower-cased user id to its DN and is filled by AuthorizeAPI. Entries are never
        /// removed, so they accumulate across calls on the same instance.
        /// </summary>
        public Hashtable cacheUsers = new Hashtable();

        public CacheXMLAuthorizationProviderAPI()
        {
        }

        /// <summary>
        /// Load runs before the try, so a missing or malformed file throws out of the constructor.
        /// A cache-config without 'name', or a security element lacking 'enable',
        /// 'domain_controler' or a numeric 'port', also throws; the culture is still restored.
        /// </summary>
        public CacheXMLAuthorizationProviderAPI(string cacheId)
        {
            string filePath = SecurityConfiguration.ConfigurationPathAPI;
            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.XmlResolver = null;
            xmlDocument.Load(filePath);

            XmlNodeList cacheNodes = xmlDocument.GetElementsByTagName("cache-config");
            bool found = false;
            CultureInfo prevInfo = System.Threading.Thread.CurrentThread.CurrentCulture;
            try
            {
                // Forced to en-US while parsing, so int.Parse of the port does not depend on the
                // caller's culture.
                System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
                foreach (XmlNode node in cacheNodes)
                {
                    if (node.Attributes["name"].Value == cacheId)
                    {
                        foreach (XmlNode _node in node.ChildNodes)
                        {
                            if (_node.Name == "security")
                            {
                                // Any value other than exactly 'true' leaves the shared flag as it
                                // was.
                                if (_node.Attributes["enable"].Value == "true")
                                    securityEnabled = true;
                                LDAP = _node.Attributes["domain_controler"].Value;
                                Port = int.Parse(_node.Attributes["port"].Value);
                                found = true;
                                break;
                            }
                        }
                    }
                    // Stops at the first cache-config whose name matches and that has a security
                    // child; a matching node without one lets the search go on.
                    if (found)
                        break;
                }
            }
            finally
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = prevInfo;
            }
        }


        public bool Authorize(IPrincipal principal, string context)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public bool AuthorizeNode(IPrincipal principal, string context)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// Authorizes the user named by context; principal is used only for Windows group checks.
        /// The first matching cache's first security element decides: a match returns true, and no
        /// match returns false without looking at other caches. Any exception, including a missing
        /// file, yields false.
        /// </summary>
        public bool AuthorizeCacheUser(IPrincipal principal, string context, string cacheId)
        {
            try
            {
                string filePath = SecurityConfiguration.ConfigurationPathAPI;
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.XmlResolver = null;
                xmlDocument.Load(filePath);
                var nodes = xmlDocument.GetElementsByTagName("cache-config");

                foreach (XmlNode cacheConfigNode in nodes)
                {
                    var cfgCacheId = cacheConfigNode.Attributes?["cache-name"]?.Value;
                    if (!string.Equals(cfgCacheId, cacheId, StringComparison.OrdinalIgnoreCase))
                        continue;

                    foreach (XmlNode csNode in cacheConfigNode.ChildNodes)
                    {
                        if (csNode.Name != "cache-settings") continue;

                        foreach (XmlNode child in csNode.ChildNodes)
                        {
                            // Text nodes and elements other than security are skipped. The context
                            // is then normalized by dropping a domain prefix and lower-casing:
                            // 'DOMAIN\User1' becomes 'user1', and for 'A\B\C' only 'b' is kept.
                            if (child.NodeType != XmlNodeType.Element || !string.Equals(child.Name, "security", StringComparison.OrdinalIgnoreCase))
                                continue;

                            // normalize user identity for direct comparison (initial user names)
                            string principalIdentity = context.Contains("\\") ? context.Split('\\')[1].ToLower() : context.ToLower();

                            // iterate over children of security element
                            var securityChildNodes = child.ChildNodes;

                            // build a WindowsPrincipal if available for role checks
                            System.Security.Principal.WindowsPrincipal winPrincipal = null;
                            try
                            {
                                // A WindowsPrincipal is used as given and a WindowsIdentity is
                                // wrapped in a new one. Any other principal, or a failure, leaves
                                // winPrincipal null, so only direct id matches count.
                                if (principal is System.Security.Principal.WindowsPrincipal wp)
                                {
                                    winPrincipal = wp;
                                }
                                else if (principal?.Identity is System.Security.Principal.WindowsIdentity wi)
                                {
                                    winPrincipal = new System.Security.Principal.WindowsPrincipal(wi);
                                }
                            }
                            catch { winPrincipal = null; }

                            foreach (XmlNode userNode in securityChildNodes)
                            {
                                if (userNode.NodeType != XmlNodeType.Element)
                                    continue;

                                // Child elements without an 'id' attribute are ignored, whatever
                                // their name.
                                var idAttr = userNode.Attributes?["id"];
                                if (idAttr == null) continue;

                                // The configured id is lower-cased whole, domain prefix included.
                                // A configured 'DOMAIN\User1' therefore never equals the
                                // normalized 'user1' and can match only through the Windows checks
                                // below.
                                string configuredId = idAttr.Value.ToLower();

                                // 1) direct match
                                if (configuredId == principalIdentity)
                                    return true;

                                // 2) if we have a WindowsPrincipal, check Windows/AD group membership
                                if (winPrincipal != null)
                                {
                                    // IsInRole is tried first with the lower-cased name, then with
                                    // the SID translated from the id as written. Errors from
                                    // either attempt are ignored and the next element is tried.
                                    try
                                    {
                                        // Try IsInRole by name (works for groups/roles present in token)
                                        if (winPrincipal.IsInRole(configuredId))
                                            return true;

                                        // Also try using NTAccount -> SID translation (works for gMSA/domain group names)
                                        try
                                        {
                                            var ntAccount = new System.Security.Principal.NTAccount(idAttr.Value);
                                            var sid = (System.Security.Principal.SecurityIdentifier)ntAccount.Translate(typeof(System.Security.Principal.SecurityIdentifier));
                                            if (winPrincipal.IsInRole(sid))
                                                return true;
                                        }
                                        catch
                                        {
                                            // translation may fail if name is not a valid account; ignore
                                        }
                                    }
                                    catch
                                    {
                                        // ignore any check errors and continue
                                    }
                                }
                            }

                            // no match
                            return false;
                        }
                    }
                }

                // Reached when no cache-config has a matching cache-name, or none of them holds
                // cache-settings with a security element.
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Uses the same cache-name and cache-settings/security lookup as AuthorizeCacheUser, but
        /// accepts only a direct id match on the normalized process user name. Unlike
        /// AuthorizeCacheUser, failures are rethrown as a plain Exception that keeps only the
        /// original message.
        /// </summary>
        public bool AuthorizeGmsaUserViaXML(string processUserName, string cacheName)
        {
            try
            {
                string filePath = SecurityConfiguration.ConfigurationPathAPI;
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.XmlResolver = null;
                xmlDocument.Load(filePath);
                // Get all cache configuration nodes
                XmlNodeList cacheNodes = xmlDocument.GetElementsByTagName("cache-config");

                foreach (XmlNode node in cacheNodes)
                {
                    var cacheNodeId = node.Attributes?["cache-name"]?.Value;

                    // Skip if this node isn't for our cache
                    if (!string.Equals(cacheNodeId, cacheName, StringComparison.OrdinalIgnoreCase))
                        continue;

                    // Get the cache settings section
                    foreach (XmlNode childNode in node.ChildNodes)
                    {
                        if (childNode.Name != "cache-settings") continue;

                        // Get security node (case-insensitive search through children)
                        foreach (XmlNode securityCandidate in childNode.ChildNodes)
                        {
                            if (securityCandidate.NodeType != XmlNodeType.Element || !string.Equals(securityCandidate.Name, "security", StringComparison.OrdinalIgnoreCase))
                                continue;

                            // Normalize incoming user name
                            string userIdentifier = processUserName.Contains("\\") ? processUserName.Split('\\')[1].ToLower() : processUserName.ToLower();

                            // Search all child nodes of security for gMSA users (case-insensitive)
                            foreach (XmlNode userNode in securityCandidate.ChildNodes)
                            {
                                if (userNode.NodeType != XmlNodeType.Element) continue;

                                var idAttr = userNode.Attributes?["id"];
                                if (idAttr == null) continue;

                                if (idAttr.Value.ToLower() == userIdentifier)
                                    return true;
                            }

                            // The first security element found decides; later ones are not
                            // consulted.
                            return false;
                        }
                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                throw new Exception($"Error while authorizing GMSA user via XML configuration. {ex.Message}");
            }
        }

        /// <summary>
        /// Matches the cache by its exact, case-sensitive 'name' attribute and records the security
        /// flag and domain controller in the shared statics. It copies every child of security into
        /// cacheUsers. The principal's identity must be a CacheIdentity, whose lower-cased Name is
        /// then looked up in cacheUsers.
        /// </summary>
        public bool AuthorizeAPI(IPrincipal principal, OperationCode context, string cacheId)
        {
            try
            {
                string filePath = SecurityConfiguration.ConfigurationPathAPI;
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.XmlResolver = null;
                xmlDocument.Load(filePath);
                XmlNodeList cacheNodes = xmlDocument.GetElementsByTagName("cache-config");
                bool found = false;
                foreach (XmlNode node in cacheNodes)
                {
                    if (node.Attributes["name"].Value == cacheId)
                    {
                        foreach (XmlNode _node in node.ChildNodes)
                        {
                            if (_node.Name == "security")
                            {
                                if (_node.Attributes["enable"].Value == "true")
                                    securityEnabled = true;
                                LDAP = _node.Attributes["domain_controler"].Value;
                                foreach (XmlNode userNode in _node.ChildNodes)
                                {
                                    // Every child node must carry both 'id' and 'dn'; a missing
                                    // attribute throws and the whole call returns false.
                                    cacheUsers[userNode.Attributes["id"].Value.ToLower()] = userNode.Attributes["dn"].Value;
                                }
                                found = true;
                                break;
                            }
                        }
                    }
                    if (found)
                        break;
                }
                string userName = ((CacheIdentity)principal.Identity).Name.ToLower();
                if (cacheUsers.Contains(userName))
                {
                    return true;
                }
                return false;
            }
            catch (Exception ee)
            {
                // Any failure, including a missing file or a principal whose identity is not a
                // CacheIdentity, clears the shared securityEnabled flag for every instance and
                // denies access.
                securityEnabled = false;
                return false;
            }
        }
    }
}

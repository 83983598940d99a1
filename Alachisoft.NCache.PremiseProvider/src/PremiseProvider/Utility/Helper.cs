/*
 * Static helpers for a web management layer. A process-wide dictionary, guarded by a lock and
 * keyed by an id with "typeInfo" appended, holds per-session type data: AddCacheObject writes it,
 * and GetType, GetTypeInfo, GetJavaTypeInfo and GetCacheObject read it back. Uploads pass through
 * GetTempFilePath and UploadingFile into a per-config folder under the system temp path, and
 * ExtractFile then scans them for types that implement a named interface. Node lookups go through
 * one shared node manager, and GetBindedIPAddressNode tries local addresses in order. The
 * remaining methods format license, bridge, topology and store values for display, pick the newest
 * server from version maps, and wrap compact binary and JSON serialization.
 */
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.Http;
using System.Threading;
using Alachisoft.NCache.Licensing;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Management.Management;
using Alachisoft.NCache.Runtime;
using Alachisoft.NCache.Runtime.CacheManagement;
using Alachisoft.NCache.Serialization.Formatters;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Config;
using Alachisoft.NCache.Common.Configuration;
using Alachisoft.NCache.Config.NewDom;
using Alachisoft.NCache.Licensing.DOM;
using Alachisoft.NCache.NetJNIBridge.JavaWrappers.Scanner;
using Alachisoft.NCache.Common.PostActionManagement;
using Alachisoft.NCache.Common.AssemblyBrowser;
using TypeInfo = Alachisoft.NCache.Common.AssemblyBrowser.TypeInfo;
using ServerNode = Alachisoft.NCache.Config.NewDom.ServerNode;
using CacheServerConfig = Alachisoft.NCache.Config.NewDom.CacheServerConfig;
using CacheServerConfigSetting = Alachisoft.NCache.Config.NewDom.CacheServerConfigSetting;
using CacheTopology = Alachisoft.NCache.Runtime.CacheManagement.CacheTopology;
using UserInfo = Alachisoft.NCache.Licensing.DOM.UserInfo;
using SecurityMap = Alachisoft.NCache.Common.SecurityConfig;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Config.Dom;

namespace Alachisoft.NCache.PremiseProvider.Utility
{
    public static class Helper
    {
        /// <summary>
        /// Folder under the system temp path in which GetTempFilePath creates one upload folder per
        /// config id.
        /// </summary>
        public const string TempManagerFolder = "webmanager";

        /// <summary>
        /// Suffix that GetUniqueProviderName appends to a store name, so "orders" becomes
        /// "orderspersistenceProviderSettings".
        /// </summary>
        private const string PersistenceProviderSettings = "persistenceProviderSettings";

        public static readonly TimeSpan DefualtTimeout = TimeSpan.FromSeconds(7);

        public static readonly TimeSpan ServiceStopDefualtTimeout = TimeSpan.FromSeconds(20);
        /// <summary>
        /// Has no initializer, so it holds default(CancellationToken), which never signals
        /// cancellation; the blocking security map and license queries below pass it.
        /// </summary>
        private static readonly CancellationToken cancellationToken;
        public enum ClientNodeStatus
        {
            Loading,
            Unavailable
        }

        /// <summary>
        /// Shared node manager used by every lookup in this class except IsNodeAvailable, which
        /// reads NodeManager.Instance itself.
        /// </summary>
        private static readonly NodeManager _nodeManager = NodeManager.Instance;
        /// <summary>
        /// Stores a value under the id with "typeInfo" appended, replacing any earlier entry. The
        /// store is a plain Dictionary, so each access takes its lock for concurrent requests.
        /// </summary>
        public static void AddCacheObject(string id, object value)
        {
            id += "typeInfo";
            lock (sessionStore)
            {
                // The old entry is removed first because Dictionary.Add throws on a duplicate key,
                // so this pair acts as an overwrite.
                if (sessionStore.ContainsKey(id))
                {
                    sessionStore.Remove(id);
                }

                sessionStore.Add(id, value);
            }
        }

        // Helper method to map BridgeStatus.Status to a string
        public static string StatusString(this BridgeStatus bridgeStatus)
        {
            // Status values other than 0, 1, 3, 5 and 7, for example 2 or 4, match no case and
            // keep "Unknown".
            string statusString = "Unknown";

            switch (bridgeStatus.Status)
            {
                case 0:
                    statusString = "UnRegistered";
                    break;
                case 1:
                    statusString = "Registered";
                    break;
                case 3:
                    statusString = "Stopped";
                    break;
                case 5:
                    statusString = "Running";
                    break;
                case 7:
                    statusString = "Unavailable";
                    break;
            }

            return statusString;
        }
        /// <summary>
        /// Reads the security map from the node bound to the cluster IP and blocks on the task. Any
        /// failure, such as a bind IP that doesn't load or a node that doesn't answer, returns
        /// false, so an error reads the same as security being off.
        /// </summary>
        public static bool CheckEnableSecuirty()
        {
            try
            {
                string ip = ServiceConfiguration.LoadBindToClusterIp().ToString();
                SecurityMap securityMap = _nodeManager.CreateOrGet(ip).GetSecurityMap(cancellationToken).Result;
                return securityMap.Enabled;
            }
            catch(Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Returns true when the directory already exists or is created, and false only when
        /// creation throws.
        /// </summary>
        public static bool CheckOrCreateDirectoryPath(String path)
        {
            if (!Directory.Exists(path))
            {
                try
                {
                    Directory.CreateDirectory(path);
                    return true;
                }
                catch(Exception)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Checks the same suffixed key that AddCacheObject writes, so callers pass the bare id.
        /// </summary>
        public static bool ContainTypeInfo(string id)
        {
            id += "typeInfo";
            lock (sessionStore)
            {
                return sessionStore.ContainsKey(id);
            }
        }

        /// <summary>
        /// Reverse of Serialize; both calls pass null as the formatter's second string argument.
        /// </summary>
        public static object DeSerialize(byte[] bytes)
        {
            return CompactBinaryFormatter.FromByteBuffer(bytes, (string)null);

        }

        /// <summary>
        /// Saves the upload into a fresh temp folder for configId and returns a pair: the
        /// assembly's full name (or the jar or class file name) and the sorted names of the types
        /// that implement implementationName. Jar and class files are accepted only on a Java
        /// installation and other files only on a .NET one, except for IGenericTypeProvider, which
        /// accepts either kind.
        /// </summary>
        public static KeyValuePair<string, List<string>> ExtractFile(IFormFile file, string implementationName, string configId = "")
        {
            List<string> possibleImplementation = new List<string>();
            // Returned unchanged with an empty list when file is null.
            string assemblyName = "version";
            if (file != null)
            {
                String filePath = GetTempFilePath(file, configId);
                if (file.FileName.EndsWith(".jar") || file.FileName.EndsWith(".class"))
                {
                    if (!Helper.IsJavaInstallation && implementationName != "IGenericTypeProvider")
                    {
                        throw new Exception("Error: The server-side code you're attempting to deploy is not compatible with GardaRia .NET Edition. This edition of GardaRia only accepts DLL files.");
                    }
                    JARScanner jarScanner = new JARScanner();
                    assemblyName = file.FileName;
                    // The Java scan matches the fully qualified interface from
                    // GetImplementedInterfaceForJava; any implementation name outside its four
                    // mappings, IGenericTypeProvider included, passes null.
                    List<string> names = jarScanner.GetClassNames(filePath, GetImplementedInterfaceForJava(implementationName));
                    foreach (string name in names)
                    {
                        possibleImplementation.Add(name);
                    }
                }
                else
                {
                    if (Helper.IsJavaInstallation && implementationName != "IGenericTypeProvider")
                    {
                        throw new Exception("Error: The server-side code you're attempting to deploy is not compatible with GardaRia Java Edition. This edition of GardaRia only accepts JAR files.");
                    }
                    // .NET files are read through AssemblyDef, and each type is tested by
                    // HasImplemented, a case-insensitive substring match on its interface names.
                    AssemblyDef assembly = AssemblyDef.LoadFrom(filePath);
                    assemblyName = assembly.FullName;
                    foreach (TypeDef type in assembly.GetTypes())
                    {
                        // A type that throws while its interfaces are read is skipped, so one bad
                        // type doesn't stop the scan of the rest.
                        try
                        {
                            if (HasImplemented(type, implementationName))
                            {
                                possibleImplementation.Add(type.FullName);
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }

            // Sorting makes the list alphabetical whatever order the scanner found the types in.
            possibleImplementation.Sort();
            return new KeyValuePair<string, List<string>>(assemblyName, possibleImplementation);
        }

        /// <summary>
        /// Returns an empty string, not null, when no local address yields a node.
        /// </summary>
        public static string GetBindedIPAddress()
        {
            CacheNode node = GetBindedIPAddressNode();
            if (node != null)
                return node.IP;

            return string.Empty;
        }


        /// <summary>
        /// This method will return you node on which node management service is registerd.
        /// </summary>
        public static CacheNode GetBindedIPAddressNode()
        {
            CacheNode node = null;
            // The candidates are the configured bind IP, or every IPv4 host address if that fails
            // to load, followed by 127.0.0.1. The first address for which CreateOrGet returns a
            // non-null node wins.
            List<String> ipList = GetLocalIPAddress();

            while (ipList.Count > 0)
            {
                try
                {
                    node = _nodeManager.CreateOrGet(ipList[0]);
                }
                catch (Exception exception)
                {
                    // Only a missing-certificate error stops the loop and reaches the caller; any
                    // other error drops that address and moves on to the next one.
                    if (exception.Message.Contains("Couldn't find the required certificate"))
                    {
                        throw exception;
                    }
                }

                if (node != null)
                {
                    break;
                }
                ipList.RemoveAt(0);
            }

            // Null when every candidate address failed.
            return node;
        }

        /// <summary>
        /// An empty address and any lookup failure both return null instead of throwing, unlike
        /// GetBindedIPAddressNode.
        /// </summary>
        public static CacheNode GetNodeFromAddress(string address)
        {
            if (string.IsNullOrEmpty(address))
                return null;

            CacheNode node = null;
            try
            {
                node = _nodeManager.CreateOrGet(address);
            }
            catch
            {
            }

            return node;
        }

        /// <summary>
        /// Fetch latest server from dictonary on the basis of cache version provided. Version provided can be config Version or deployment version.
        /// </summary>
        /// <param name="infoType">Type of version to fetch. Can be VersionInfoType.Config or VersionInfoType. Deployment</param>
        public static string GetLatestServer(IDictionary<string, ConfigurationVersion> cacheVersionInfo, VersionInfoType infoType)
        {
            string serverAddress = null;

            // The search starts at 0 and compares with >=, so a server at version 0 can still be
            // picked, and on a tie the entry enumerated last wins. For example, {A: 3, B: 5, C: 5}
            // enumerated in that order returns C.
            double latestVersion = 0;

            foreach (KeyValuePair<string, ConfigurationVersion> entry in cacheVersionInfo)
            {
                ConfigurationVersion configurationVersion = entry.Value;

                if (configurationVersion != null)
                {

                    //  Invalidnodes will have empty config id
                    if (!string.IsNullOrEmpty(configurationVersion.ConfigID))
                    {
                        switch (infoType)
                        {
                            case VersionInfoType.Config:
                                {
                                    if (configurationVersion.ConfigVersion >= latestVersion)
                                    {
                                        latestVersion = configurationVersion.ConfigVersion;
                                        serverAddress = entry.Key.ToString();
                                    }

                                    break;
                                }
                            case VersionInfoType.Deployment:
                                {
                                    if (configurationVersion.DeploymentVersion >= latestVersion)
                                    {
                                        latestVersion = configurationVersion.DeploymentVersion;
                                        serverAddress = entry.Key.ToString();
                                    }

                                    break;
                                }
                        }
                    }
                }
            }

            // Null when the map is empty or when every entry is null or lacks a ConfigID.
            return serverAddress;
        }

        /// <summary>
        /// Unlike GetLatestServer, this reads only ConfigVersion, doesn't skip entries without a
        /// ConfigID, and expects every value to be non-null. An empty map gives 0.
        /// </summary>
        public static double GetLatestVersion(IDictionary<string,ConfigurationVersion> cacheVersionInfo)
        {
            double version = 0;
            foreach (var entry in cacheVersionInfo)
            {
                var versionInfo = entry.Value;

                if (versionInfo.ConfigVersion > version)
                {
                    version = versionInfo.ConfigVersion;
                }

            }

            return version;
        }
        /// <summary>
        /// Builds the short license text by checking, in order: unregistered, a developer edition
        /// id, production or developer types, evaluation, then expired. Any other type returns an
        /// empty string. Dates are stored as tick counts, turned into DateTime, and printed with
        /// the "MMMM dd, yyyy" pattern.
        /// </summary>
        public static string GetLicenseStatusMessage(ServerLicenseInfo serverLicenseInfo)
        {
            String licensecode = "";
            if (serverLicenseInfo.LicenseType == LicenseManager.LicenseType.UnRegistered)
                return "(UnRegistered)";
            // Any edition id containing "NC-DEV" is shown as the free developer edition before the
            // license type is looked at.
            if (serverLicenseInfo.EditionID.Contains("NC-DEV"))
                return "Developer Edition : (FREE)";
            if (serverLicenseInfo._licenseType == LicenseManager.LicenseType.Production ||
                serverLicenseInfo._licenseType == LicenseManager.LicenseType.Developer)
            {
                // A license flagged for reactivation reports only that, ahead of any expiry
                // information.
                if (serverLicenseInfo.ISReactivated)
                {
                    licensecode = "(Reactivation Required)";
                    return $"Reactivation is required.";
                }

                licensecode = "";
                // A perpetual license shows no expiry date unless it is a server-only trial.
                if (serverLicenseInfo._isPrepetual)
                {
                    if (serverLicenseInfo._isServerOnly && serverLicenseInfo.IsTrialLicense)
                    {
                        return "Trail License expires on (" +
                               new DateTime(serverLicenseInfo._expirationDate).Date.ToString("MMMM dd, yyyy") + ")";
                    }
                    else
                    {
                        return "Licensed";
                    }
                }

                string licenseType = "License ";

                if (serverLicenseInfo.IsServerOnly && serverLicenseInfo.IsTrialLicense)
                    licenseType = "Trail License ";
                // Once the license has expired, the stop date shown adds _graceDays to the
                // expiration date. For example, an expiry on day D with 10 grace days reports D +
                // 10.
                if (serverLicenseInfo._isExpired && !serverLicenseInfo._isExpiring)
                {
                    string expireDate = new DateTime(serverLicenseInfo._expirationDate).AddDays(serverLicenseInfo._graceDays).Date.ToString("MMMM dd, yyyy");
                    licensecode += " Expired: (Cache stop on " + expireDate + ")";
                    return "Expired: caches stop on " + expireDate +".";
                }
                else
                {
                    if (serverLicenseInfo._isExpiring && !serverLicenseInfo._isExpired)
                        licensecode += " License expires on (" + new DateTime(serverLicenseInfo._expirationDate).Date.ToString("MMMM dd, yyyy") + ")";

                    // A license that is about to expire and one that is not both get this same
                    // "expires on" text.
                    return licenseType + "expires on " + new DateTime(serverLicenseInfo._expirationDate).Date.ToString("MMMM dd, yyyy") +".";
                }
            }
            else if (serverLicenseInfo._licenseType == LicenseManager.LicenseType.Evaluation)
            {
                string evalStatus = GetEvaluationStatus(serverLicenseInfo);
                licensecode += " Evaluation (" + evalStatus + ")";
                return "Evaluation " + evalStatus;
            }
            else if (serverLicenseInfo._licenseType == LicenseManager.LicenseType.Expired)
            {
                // The result starts with a space, for example " License Expired", because
                // licensecode begins empty on this path.
                if (serverLicenseInfo._expiredFromEvaluation)
                {
                    licensecode += " Evaluation Expired";
                }
                else
                {
                    licensecode += " License Expired";
                }

                return licensecode;
            }
            return string.Empty;
        }

        public static List<string> GetLocalIPAddress()
        {
            List<string> list = new List<string>();
            try
            {
                list.Add(ServiceConfiguration.LoadBindToClusterIp().ToString());
            }
            catch
            {
                var host = Dns.GetHostEntry(Dns.GetHostName());
                foreach (var ip in host.AddressList)
                {
                    if (ip.AddressFamily == AddressFamily.InterNetwork)
                    {
                        list.Add(ip.ToString());
                    }
                }
            }

            list.Add("127.0.0.1");

            if (list.Count > 0)
            {
                return list;
            }

            throw new Exception("No network adapters with an IPv4 address in the system!");
        }

        /// <summary>
        /// Joins the IPs of the ServerNode items with commas and no trailing comma, so nodes with
        /// IPs A and B give "A,B". A null list gives "". Every item must be a ServerNode.
        /// </summary>
        public static string GetNodesString(ArrayList nodes)
        {
            string result = "";
            if (nodes == null)
            {
                return result;
            }

            for (int i = 0; i < nodes.Count; i++)
            {
                var serverNode = nodes[i] as ServerNode;
                if (i == nodes.Count - 1)
                {
                    result += serverNode.IP;
                }
                else
                {
                    result = result + serverNode.IP + ",";
                }
            }

            return result;
        }

        /// <summary>
        /// Joins the same way as GetNodesString, but the items are plain strings; an item that
        /// isn't a string becomes null and adds only its comma.
        /// </summary>
        public static string GetBridgeNodesString(ArrayList nodes)
        {
            string result = "";
            if (nodes == null)
            {
                return result;
            }

            for (int i = 0; i < nodes.Count; i++)
            {
                var bridgeNode = nodes[i] as string;
                if (i == nodes.Count - 1)
                {
                    result += bridgeNode;
                }
                else
                {
                    result = result + bridgeNode + ",";
                }
            }

            return result;
        }
        /// <summary>
        /// Returns null when the key is missing or holds a value of another type, because the as
        /// cast yields null rather than throwing.
        /// </summary>
        public static Dictionary<string, Alachisoft.NCache.Config.Dom.Type> GetType(string id)
        {
            Dictionary<string, Alachisoft.NCache.Config.Dom.Type> typeInfo = null;
            id += "typeInfo";
            lock (sessionStore)
            {
                if (sessionStore.ContainsKey(id))
                {
                    typeInfo = sessionStore[id] as Dictionary<string, Alachisoft.NCache.Config.Dom.Type>;
                }
            }

            return typeInfo;
        }
        /// <summary>
        /// Builds the context for a post action on a single node. CacheNodes is null when the
        /// config has no deployment, server list or node list, because each ?. in the chain stops
        /// at a null.
        /// </summary>
        public static Alachisoft.NCache.Common.PostActionManagement.PostActionContext CreatePostActionContext(CacheServerConfig cacheConfig, string node, PostActionsEnum eventType)
        {
            return new Alachisoft.NCache.Common.PostActionManagement.PostActionContext()
            {
                EventType = eventType,
                CacheName = cacheConfig.Name,
                Nodes = new List<string>() { node },
                Cache = new CacheDetails()
                {
                    Name = cacheConfig.Name,
                    Topology = cacheConfig.CacheSettings.CacheTopology.Topology,
                    CacheNodes = cacheConfig.CacheDeployment?.Servers?.NodesList?.Cast<ServerNode>().Select(serverNode => serverNode.IP).ToList()
                }
            };
        }
        /// <summary>
        /// Same lookup as GetType, but for a dictionary of TypeInfo; a missing key or a value of
        /// another type gives null.
        /// </summary>
        public static Dictionary<string, TypeInfo> GetTypeInfo(string id)
        {
            Dictionary<string, TypeInfo> typeInfo = null;
            id += "typeInfo";
            lock (sessionStore)
            {
                if (sessionStore.ContainsKey(id))
                {
                    typeInfo = sessionStore[id] as Dictionary<string, TypeInfo>;
                }
            }

            return typeInfo;
        }

        /// <summary>
        /// Java counterpart keyed by string with lists of Fields; a missing key or a value of
        /// another type gives null.
        /// </summary>
        public static Dictionary<string, List<Fields>> GetJavaTypeInfo(string id)
        {
            id += "typeInfo";
            lock (sessionStore)
            {
                if (sessionStore.ContainsKey(id))
                    return sessionStore[id] as Dictionary<string, System.Collections.Generic.List<Fields>>;
            }
            return null;
        }
        public static string GetUniqueProviderName(string storeName)
        {
            return storeName + PersistenceProviderSettings;
        }

        /// <summary>
        /// Unlike the dictionary getters, this uses a hard cast, so a stored value of a different
        /// type throws InvalidCastException. A missing key returns default(T).
        /// </summary>
        public static T GetCacheObject<T>(string id)
        {
            T obj = default(T);
            id += "typeInfo";
            lock (sessionStore)
            {
                if (sessionStore.ContainsKey(id))
                {
                    obj = (T)sessionStore[id];
                }
            }

            return obj;
        }

        /// <summary>
        /// This function returns true if any one of the cacheVersion Info has ConfigID
        /// </summary>
        public static bool IsConfigIdExist(IDictionary<string, ConfigurationVersion> cacheVersionInfo)
        {
            foreach (KeyValuePair<string, ConfigurationVersion> entry in cacheVersionInfo)
            {
                ConfigurationVersion info = entry.Value as ConfigurationVersion;
                if (!string.IsNullOrEmpty(info.ConfigID))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Reports through both the return value and node. It returns false with node null when
        /// CreateOrGet throws or returns null.
        /// </summary>
        public static bool IsNodeAvailable(string server,out CacheNode node)
        {
            NodeManager nodeManager = NodeManager.Instance;
            node = null;
            try
            {
                node = nodeManager.CreateOrGet(server);

                if (node == null)
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads the whole file at once; a missing file or invalid JSON surfaces as an exception.
        /// </summary>
        public static JObject ParseJsonObject(string filePath)
        {
            return JObject.Parse(File.ReadAllText(filePath));
        }

        public static JArray ParseJsonArray(string filePath)
        { 
            return JArray.Parse(File.ReadAllText(filePath));
        }

        /// <summary>
        /// Takes the stored key as it stands: no "typeInfo" suffix is added here, so callers pass
        /// the full key. Removing a key that isn't present does nothing.
        /// </summary>
        public static void RemoveTypeInfo(string id)
        {
            lock (sessionStore)
            {
                sessionStore.Remove(id);
            }
        }

        public static byte[] Serialize(object value)
        {
            return CompactBinaryFormatter.ToByteBuffer(value, (string)null);
        }

        /// <summary>
        /// Writes the upload into tempDirectory under its bare file name, replacing any existing
        /// file. Path.GetFileName drops folders supplied by the client, and the containment check
        /// rejects names such as ".." that would still resolve outside tempDirectory.
        /// </summary>
        public static void UploadingFile(IFormFile formfile, string configId,string tempDirectory)
        {
            string filePath = Path.Combine(tempDirectory, Path.GetFileName(formfile.FileName));
            if (!IsInsideDirectory(filePath, tempDirectory, false))
            {
                throw new ArgumentException("Invalid file name.", nameof(formfile));
            }
            // A zero-length upload creates no file, so the path GetTempFilePath returns may not
            // exist.
            if (formfile.Length > 0)
            {
                using (var fileStream = new FileStream(filePath, FileMode.Create))
                {
                    formfile.CopyTo(fileStream);
                }
            }
        }

        /// <summary>
        /// Maps topology strings to the enum; each topology has a short form and a server form.
        /// Matching is case-sensitive, and anything else, including "local-cache", falls through to
        /// Local.
        /// </summary>
        internal static CacheTopology GetCacheTopology(this string topologyType)
        {
            switch (topologyType)
            {
                case "replicated":
                case "replicated-server":
                    return CacheTopology.Replicated;
                case "partitioned":
                case "partitioned-server":
                    return CacheTopology.Partitioned;
                case "partitioned-replicas-server":
                case "partitioned-replica":
                    return CacheTopology.PartitionedReplica;
                case "mirror":
                case "mirror-server":
                    return CacheTopology.Mirror;
                default:
                    return CacheTopology.Local;
            }
        }

        /// <summary>
        /// Returns the highest ID among the classes and among the compact classes in their generic
        /// argument lists, one level deep; an empty array gives 0. IDs go through Convert.ToInt32,
        /// so an ID that doesn't convert throws.
        /// </summary>
        public static int GetMaxTypeFromCompactClasses(CompactClass[] classes)
        {
            int maxTypeID = 0;
            foreach (CompactClass myclass in classes)
            {
                int current = Convert.ToInt32(myclass.ID);
                if (maxTypeID < current)
                {
                    maxTypeID = current;
                }

                if (myclass.GenericArgumentTypeList != null)
                {
                    foreach (GenericArgumentType type in myclass.GenericArgumentTypeList)
                    {
                        foreach (CompactClass gClass in type.GenericArgsCompactTypes)
                        {
                            int gCurrent = Convert.ToInt32(gClass.ID);
                            if (maxTypeID < gCurrent)
                            {
                                maxTypeID = gCurrent;
                            }
                        }
                    }
                }
            }

            return maxTypeID;
        }

        /// <summary>
        /// Has a floor of 1000. For example, IDs 5 and 1200 give 1200, while IDs 5 and 7, or a null
        /// dataSharing, give 1000.
        /// </summary>
        public static int GetMaxSharedTypeID(DataSharing dataSharing)
        {
            int maxTypeId = 1000;
            if (dataSharing == null)
            {
                return maxTypeId;
            }

            foreach (Alachisoft.NCache.Config.Dom.Type type in dataSharing.Types)
            {
                int current = Convert.ToInt32(type.ID);
                if (maxTypeId < current)
                {
                    maxTypeId = current;
                }
            }

            return maxTypeId;
        }

        /// <summary>
        /// Reads each upload fully into memory, keyed by file name, then blocks until deployment
        /// finishes. Two files with the same name make Dictionary.Add throw before anything is
        /// deployed.
        /// </summary>
        public static void DeployLibraries(List<IFormFile> files, CacheManagerBase cacheManager, CancellationToken cancellationToken = default)
        {
            Dictionary<string, byte[]> libraries = new Dictionary<string, byte[]>();

            foreach (IFormFile file in files)
            {
                using (var memoryStream = new MemoryStream())
                {
                    file.CopyTo(memoryStream);
                    libraries.Add(file.FileName, memoryStream.ToArray());
                }
            }

            cacheManager.DeployProvider(libraries, cancellationToken).Wait();
        }

        public static void DeployLibraries(Dictionary<string, byte[]> filesData, CacheManagerBase cacheManager, CancellationToken cancellationToken = default)
        {
            Dictionary<string, byte[]> libraries = filesData;
            cacheManager.DeployProvider(libraries, cancellationToken);
        }

        /// <summary>
        /// Blocks on the provider fetch; a failure arrives wrapped in an AggregateException, which
        /// GetInnerMostExceptionIfThere can unwrap.
        /// </summary>
        public static Dictionary<string, byte[]> GetLibraries(CacheManagerBase cacheManager, CancellationToken cancellationToken = default)
        {
            return cacheManager.GetProviders(cancellationToken).Result;
        }

        /// <summary>
        /// Only an AggregateException is unwrapped, and then all the way down its InnerException
        /// chain, not just one level. Any other exception comes back unchanged, even if it has
        /// inner exceptions.
        /// </summary>
        public static Exception GetInnerMostExceptionIfThere(Exception exception)
        {
            if (exception is AggregateException)
            {
                Exception innerExceptionGetter = null;
                innerExceptionGetter = exception;
                while (innerExceptionGetter.InnerException != null)
                {
                    innerExceptionGetter = innerExceptionGetter.InnerException;
                }

                return innerExceptionGetter;
            }
            else
            {
                return exception;
            }
        }

        #region [JSON Response]
        
        /// <summary>
        /// Uses Json.NET's default settings, and JsonDeserialize below does the same, so the two
        /// round-trip under the same rules.
        /// </summary>
        public static string JsonSerialize(object data)
        {
            return JsonConvert.SerializeObject(data);
        }

        public static T JsonDeserialize<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }

        #endregion

        /// <summary>
        /// An extended evaluation shows the stored expiration date. Otherwise the end date is the
        /// evaluation start plus _evalPeriod days; a 30-day period, for example, ends 30 days after
        /// the start date.
        /// </summary>
        private static string GetEvaluationStatus(ServerLicenseInfo serverLicenseInfo)
        {
            if (serverLicenseInfo._licenseType == LicenseManager.LicenseType.Production || serverLicenseInfo._licenseType == LicenseManager.LicenseType.Developer)
            {
                return "";
            }
            else
            {
                int evalPeriod = serverLicenseInfo._evalPeriod;
                long evaluationDate = serverLicenseInfo._evaluationDate;

                DateTime evaluationDateTime = new DateTime(evaluationDate);

                string expirationString = serverLicenseInfo.InExtendedEvaluation
                    ? new DateTime(serverLicenseInfo._expirationDate).Date.ToString("MMMM dd, yyyy")
                    : evaluationDateTime.AddDays(evalPeriod).ToString("MMMM dd, yyyy");

                return $"expires on {expirationString}";
            }
        }

        /// <summary>
        /// The match is case-insensitive and by substring, so "ICacheLoader" also matches any
        /// longer interface name that contains it. A null type, or one with no interfaces, gives
        /// false.
        /// </summary>
        private static bool HasImplemented(TypeDef typeDef, string implementationName)
        {
            implementationName = implementationName.ToLower();
            if (typeDef == null)
            {
                return false;
            }

            var interfaceNames = typeDef.GetInterfaceNames();

            if (interfaceNames.Length == 0)
            {
                return false;
            }

            foreach (var name in interfaceNames)
            {
                if (name.ToLower().Contains(implementationName))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Maps four .NET provider interface names to Java interface names; any other value,
        /// IGenericTypeProvider included, gives null.
        /// </summary>
        public static string GetImplementedInterfaceForJava(string implementation)
        {
            string javaInterface = null;
            if (implementation == "IReadThruProvider")
            {
                javaInterface = "com.alachisoft.gardaria.runtime.datasourceprovider.ReadThruProvider";
            }
            else if (implementation == "IWriteThruProvider")
            {
                javaInterface = "com.alachisoft.gardaria.runtime.datasourceprovider.WriteThruProvider";
            }
            else if (implementation == "ICacheLoader")
            {
                javaInterface = "com.alachisoft.gardaria.runtime.cacheloader.CacheLoader";
            }
            else if (implementation == "ICustomDependencyProvider")
            {
                javaInterface = "com.alachisoft.gardaria.runtime.customdependencyproviders.CustomDependencyProvider";
            }

            return javaInterface; 
        }

        /// <summary>
        /// Process-wide store shared by all requests; every accessor locks on this dictionary
        /// itself. Entries stay until RemoveTypeInfo or ClearSessionEntries removes them.
        /// </summary>
        private static Dictionary<string, object> sessionStore = new Dictionary<string, object>();

        /// <summary>
        /// Recreates an empty folder named configId under the temp webmanager folder, saves the
        /// upload there, and returns the file's path. An empty configId means the base folder
        /// itself, which is allowed; a configId that resolves outside the base folder throws
        /// ArgumentException. Errors from creating the folder or saving the upload are swallowed,
        /// so the returned path may not exist.
        /// </summary>
        internal static string GetTempFilePath(IFormFile file, string configId = "")
        {
            string baseDirectory = Path.Combine(Path.GetTempPath(), TempManagerFolder);
            string filePath = Path.Combine(baseDirectory, configId);
            if (!IsInsideDirectory(filePath, baseDirectory, true))
            {
                throw new ArgumentException("Invalid configuration id.", nameof(configId));
            }
            try
            {
                if (Directory.Exists(filePath))
                {
                    Directory.Delete(filePath, recursive: true); // Delete directory if exist
                }

                Directory.CreateDirectory(filePath);
            }
            catch (Exception)
            {
                // This exception is being ignored because if same filepath is requested for Create again via two api calls the 2nd call will always fail
            }

            try
            {
                UploadingFile(file, configId, filePath);
            }
            catch (Exception)
            {
            }

            return Path.Combine(filePath, Path.GetFileName(file.FileName));
        }

        /// <summary>
        /// Resolves both paths and compares them ordinally, so the check is case-sensitive even on
        /// Windows. Adding the separator before StartsWith stops a sibling such as "webmanager2"
        /// from passing as inside "webmanager". Equal paths return allowBase.
        /// </summary>
        private static bool IsInsideDirectory(string path, string baseDirectory, bool allowBase)
        {
            string fullBase = Path.TrimEndingDirectorySeparator(Path.GetFullPath(baseDirectory));
            string fullPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
            if (fullPath.Equals(fullBase, StringComparison.Ordinal))
            {
                return allowBase;
            }
            return fullPath.StartsWith(fullBase + Path.DirectorySeparatorChar, StringComparison.Ordinal);
        }

        public static void ClearSessionEntries()
        {
            lock (sessionStore)
            {
                sessionStore.Clear();
            }
        }


        public static bool IsDeveloperEdition
        {
            get
            {
                return InstallationTypeProvider.Provider.IsDeveloperInstallation;
            }
        }

        public static bool IsJavaInstallation
        {
            get
            {
                return InstallationTypeProvider.Provider.IsJavaInstallation;
            }
        }

        /// <summary>
        /// Get's the store type's display name
        /// </summary>
        public static string GetStoreTypeDisplayName(StoreType storeType, CacheServerConfigSetting config)
        {
            switch (storeType)
            {
                case StoreType.Cache:
                    {
                        // A client cache counts as local whatever its topology says.
                        if (config.CacheTopology.Topology.Equals("local-cache") || config.CacheType.Equals("client-cache"))
                            return "Local Cache";
                        else
                            return "Distributed Cache";
                    }
                case StoreType.PubSub:
                    {
                        return "Pub/Sub Messaging";
                    }
                case StoreType.Lucene:
                    {
                        return "Distributed Lucene with Persistence";
                    }
                case StoreType.PersistentCache:
                    {
                        // Unlike the Cache case, the client-cache type is not checked here, so
                        // only the "local-cache" topology is shown as local.
                        if (config.CacheTopology.Topology.Equals("local-cache"))
                            return "Local Cache with Persistence";
                        else
                            return "Distributed Cache with Persistence";
                    }
            }
            return "Distributed Cache";
        }

        /// <summary>
        /// Returns true if the status is registered other's wise returns false
        /// </summary>
        public static bool GetMachineStatus()
        {
            LicenseManager.LicenseType serverLicenseInfo = LicenseManager.LicenseType.NotActivated;
            try
            {
                // If no local node is found, GetBindedIPAddressNode returns null and this call
                // throws, so the catch falls back to the local license-mode check.
                serverLicenseInfo = GetBindedIPAddressNode().GetServerLicenseInfoAsync(cancellationToken).Result.LicenseType;
            }
            catch (Exception)
            {
                serverLicenseInfo = LicenseManager.LicenseMode(null, false);
            }

            // Every type except UnRegistered, NotActivated included, counts as registered.
            if (serverLicenseInfo == LicenseManager.LicenseType.UnRegistered)
                return false;
            return true;
        }

        public static UserInfo GetUserInfoObject(string key)
        {
            UserInfo userInfo = new UserInfo()
            {
                LicenseKey = key,
            };
            return userInfo;
        }
    }
}

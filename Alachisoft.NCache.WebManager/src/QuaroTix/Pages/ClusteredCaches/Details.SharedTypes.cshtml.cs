/*
 * Handles the Data Sharing, query index and client node security requests of the clustered cache
 * details page. The portable type handlers pass type dictionaries between requests through keyed
 * entries read and written via Utility.Helper. So OnPostAddPortableClasses feeds
 * OnPostAddSharedClassSubmit, and OnPostQueryIndexExtractAssembly feeds
 * OnPostGetAttributesQueryIndex. Export writes a DataSharing object to an XML file under the web
 * root, and import reads an uploaded XML back through ConfigurationBuilder and
 * ConfigurationValidator. The node handlers check each node's authorization for the current
 * securityModel. For client security settings, they fetch a credentials key from a server node to
 * decrypt or encrypt the stored password.
 */
using Alachisoft.NCache.NetJNIBridge.JavaWrappers.Scanner;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.PremiseProvider;
using Alachisoft.NCache.PremiseProvider.ErrorHandling;
using Alachisoft.NCache.Runtime;
using Alachisoft.NCache.Runtime.Exceptions;
using Alachisoft.NCache.Config.Dom;

using Alachisoft.NCache.Common.AssemblyBrowser;
using Alachisoft.NCache.Common.Configuration;
using Alachisoft.NCache.Config;
using Alachisoft.NCache.Management.ClientConfiguration;
using Alachisoft.NCache.Management.ClientConfiguration.Dom;
using Alachisoft.NCache.PremiseProvider.Model;
using Alachisoft.NCache.PremiseProvider.Utility;
using Alachisoft.NCache.Tools.Common;
using Alachisoft.NCache.WebManager.Pages;
using IEnumerable = System.Collections.IEnumerable;
using Alachisoft.NCache.Common.Monitoring;
using Utility = Alachisoft.NCache.PremiseProvider.Utility;

namespace QuaroTix.Pages.ClusteredCaches
{
    public partial class DetailsModel : AbstractPageModel
    {
        /// <summary>
        /// Merges the user's class selection into the portable type helper. The helper's .NET, Java
        /// and field dictionaries are first replaced by any copies stored by earlier requests, so
        /// each selection builds on the previous ones. The helper's own values are kept only when
        /// no stored copy exists for that key.
        /// </summary>
        public JsonResult OnPostAddPortableClasses(Dictionary<string, string> datalist)
        {
            _portableProviderHelper.DotNetTypes = Utility.Helper.ContainTypeInfo("PortableClassObject") ?
                                                          Utility.Helper.GetTypeInfo("PortableClassObject") : _portableProviderHelper.DotNetTypes;

            _portableProviderHelper.JavaTypes = Utility.Helper.ContainTypeInfo("PortableClassObjectJava") ? Utility.Helper.GetJavaTypeInfo("PortableClassObjectJava")
                                                                                     : _portableProviderHelper.JavaTypes;
            _portableProviderHelper.classFields = Utility.Helper.ContainTypeInfo("PortableClassesWithFields") ? Utility.Helper.GetCacheObject<Dictionary<string, PortableClassObject>>("PortableClassesWithFields")
                                                                                     : _portableProviderHelper.classFields;
            var selectedClasses = _portableProviderHelper.AddPortableClasses(datalist, out string errorMessage, out string attributeMessage);
            // Stored back before any message is returned, so the .NET type dictionary persists
            // even when the response reports a problem.
            Utility.Helper.AddCacheObject("PortableClassObject", _portableProviderHelper.DotNetTypes);
            // Stored only when non-empty; when nothing was selected, a selection stored earlier
            // stays in place, and that is what OnPostAddSharedClassSubmit reads.
            if (_portableProviderHelper.selectedClassesWithFields.Count > 0)
            {

                Helper.AddCacheObject("SelectedPortableClassesWithFields", _portableProviderHelper.selectedClassesWithFields);
            }
            // The attribute message is checked first, so when both messages are set only the
            // missing-attribute text reaches the client.
            if (!String.IsNullOrEmpty(attributeMessage))
            {
                return new JsonResult("Selected class has no attributes.\n" + attributeMessage);
            }

            if (!String.IsNullOrEmpty(errorMessage))
            {
                return new JsonResult("Generic classes are not supported.\n" + errorMessage);
            }
            // On success the selected classes go back as a JSON array.
            return new JsonResult(JArray.Parse(JsonConvert.SerializeObject(selectedClasses)));
        }

        /// <summary>
        /// Builds a new shared type, or extends an existing one, from the classes selected earlier,
        /// and returns the tree together with all shared types. The request limit of 100000000
        /// bytes admits large tree payloads.
        /// </summary>
        [RequestSizeLimit(100000000)]
        public JsonResult OnPostAddSharedClassSubmit(int maxSharedTypeID, string liststring, string sharedObjectName, string exitingtree, string existingPortableTypeData)
        {
            bool isExistingType = false;
            Alachisoft.NCache.Config.Dom.Type portableType = null;

            Dictionary<string, PortableClassObject> _classes = new Dictionary<string, PortableClassObject>();

            // Both type maps come from entries written by earlier requests, not from this
            // request's parameters.
            Dictionary<string, Alachisoft.NCache.Common.AssemblyBrowser.TypeInfo> selectedTypes = Utility.Helper.GetTypeInfo("PortableClassObject");

            var selectedJavaTypes = Utility.Helper.GetJavaTypeInfo(Utility.Constants.JavaType);

            List<TreeObjectPortableType> portabelobject = JsonConvert.DeserializeObject<List<TreeObjectPortableType>>(exitingtree);
            // With no selected node in the posted tree there is nothing to attach the type to, so
            // the tree is echoed back unchanged.
            TreeObjectPortableType selectedTreeObject = _portableProviderHelper.GetSelectedTreeObject(portabelobject);
            if (selectedTreeObject == null)
                return new JsonResult(JArray.Parse(JsonConvert.SerializeObject(portabelobject)));

            // _classes stays empty unless OnPostAddPortableClasses stored a non-empty selection.
            if (Utility.Helper.ContainTypeInfo("SelectedPortableClassesWithFields"))
            {
                _classes = Utility.Helper.GetCacheObject<Dictionary<string, PortableClassObject>>("SelectedPortableClassesWithFields");
                Utility.Helper.RemoveTypeInfo("PortableClassesWithFieldstypeInfo");
                Utility.Helper.RemoveTypeInfo("SelectedPortableClassesWithFieldstypeInfo");

            }


            // For an existing type, classes it already lists are dropped from the selection so
            // they are not added twice. Example: selection {A, B} with existing list [A] leaves
            // {B}. A selection of {A} alone leaves nothing, and the handler returns false without
            // changing any stored entry.
            if (null != existingPortableTypeData)
            {
                portableType = JsonConvert.DeserializeObject<Alachisoft.NCache.Config.Dom.Type>(existingPortableTypeData);
                foreach (PortableClass pc in portableType.PortableClassList)
                {
                    if (_classes.ContainsKey(pc.Name))
                        _classes.Remove(pc.Name);
                }
                if (_classes.Count < 1)
                {
                    return new JsonResult(false);
                }
                isExistingType = true;
            }
            else
            {

                // A new type starts with only its name, taken from sharedObjectName, and
                // isExistingType stays false.
                portableType = new Alachisoft.NCache.Config.Dom.Type()
                {
                    Name = sharedObjectName
                };
            }

            // Its result is read below through _portableProviderHelper.SharedDataTypes, which is
            // both stored and returned.
            _portableProviderHelper.GetSharedTypeClass(maxSharedTypeID, _classes, selectedTypes, sharedObjectName, selectedTreeObject, portableType, isExistingType, selectedJavaTypes);
            // Unlike the keep-existing merges elsewhere in this class, pairs here overwrite
            // entries with the same key, so a resubmitted type replaces the stored one.
            if (Helper.ContainTypeInfo("PorttableType"))
            {
                var objInCache = Utility.Helper.GetType("PorttableType");

                foreach (var pair in _portableProviderHelper.SharedDataTypes)
                {
                    objInCache[pair.Key] = pair.Value;
                }
            }
            else
            {
                Helper.AddCacheObject("PorttableType", _portableProviderHelper.SharedDataTypes);
            }

            // The response is a two-item array: index 0 is the posted tree and index 1 is an
            // object holding the shared types.
            ArrayList result = new ArrayList();
            result.Add(JArray.Parse(JsonConvert.SerializeObject(portabelobject)));
            result.Add(JObject.Parse(JsonConvert.SerializeObject(_portableProviderHelper.SharedDataTypes)));

            return new JsonResult(result);
        }

        /// <summary>
        /// Writes the posted types to datasharing.xml and returns that file name. Only the
        /// dictionary values are exported, in enumeration order, and the keys are dropped. A null
        /// input or the empty object "{}" yields null.
        /// </summary>
        public JsonResult OnPostExportDataType(string viewportabletype)
        {
            if (viewportabletype != null && !viewportabletype.Equals("{}"))
            {
                DataSharing dataSharing = new DataSharing();
                var result = JsonConvert.DeserializeObject<Dictionary<string, Alachisoft.NCache.Config.Dom.Type>>(viewportabletype);
                List<Alachisoft.NCache.Config.Dom.Type> typeslist = new List<Alachisoft.NCache.Config.Dom.Type>();
                if (result != null)
                {
                    foreach (var item in result)
                    {
                        typeslist.Add(item.Value);
                    }
                }
                dataSharing.TypesList = typeslist;
                return new JsonResult(WriteToXmlFile(dataSharing));
            }
            return null;
        }

        /// <summary>
        /// Returns the cache's data sharing types as a tree, or an empty string when the cache has
        /// no DataSharing section.
        /// </summary>
        public JsonResult OnGetPortableTypesTreeData(string configId)
        {
            ClusterCacheManager cluster = SessionCacheManager.GetCacheManager(configId) as ClusterCacheManager;
            Alachisoft.NCache.Config.NewDom.CacheServerConfig newdom = cluster.CacheSettings;
            if (newdom.CacheSettings.DataSharing != null)
            {
                List<TreeObjectPortableType> tempTree = _portableProviderHelper.GetTreeFromPortableTypes(newdom.CacheSettings.DataSharing.Types);
                return new JsonResult(JArray.Parse(JsonConvert.SerializeObject(tempTree)));
            }
            return new JsonResult("");
        }

        /// <summary>
        /// Returns the bare file name rather than a path, so the caller resolves it against the web
        /// root. Null means an exception was caught and logged while writing.
        /// </summary>
        private string WriteToXmlFile(Alachisoft.NCache.Config.Dom.DataSharing dataSharing)
        {
            string comment = "This is Cache export file for shared data mapping. Using this file, you can \n import the shared data configuration to multiple caches by using the 'Import' \n feature available under 'Data Sharing' tab of Cache Manager.";
            StringBuilder resultXml = new StringBuilder();
            resultXml.Append("<!--" + comment + "-->");
            // With a null argument the file holds only the leading XML comment.
            if (dataSharing != null)
            {
                Alachisoft.NCache.Common.Configuration.ConfigurationBuilder config = new Alachisoft.NCache.Common.Configuration.ConfigurationBuilder(new object[] { dataSharing });
                config.RegisterRootConfigurationObject(typeof(Alachisoft.NCache.Config.Dom.DataSharing));
                resultXml.Append(config.GetXmlString());
            }

            try
            {
                var path = _hostingEnvironment.WebRootPath;//path of wwwroot folder
                var fileNamedatasharing = "datasharing.xml";
                FileInfo fileToWriteTreeNodes = new FileInfo(Path.Combine(path, fileNamedatasharing));

                // The file name is fixed, so each export replaces the previous one in the web
                // root.
                if (fileToWriteTreeNodes.Exists)
                {
                    fileToWriteTreeNodes.Delete();
                    fileToWriteTreeNodes = new FileInfo(Path.Combine(path, fileNamedatasharing));
                }

                using (StreamWriter sw = System.IO.File.CreateText(fileToWriteTreeNodes.FullName))
                {
                    try
                    {
                        sw.Write(resultXml);
                        sw.Flush();
                    }
                    catch (Exception)
                    {
                    }
                }

                return fileNamedatasharing;
            }
            catch (Exception ex)
            {
                _logger.LogError("Error:" + ex?.ToString());
            }
            return null;
        }

        /// <summary>
        /// Imports a data sharing XML. The first uploaded file is saved into a per-configId folder
        /// under the temp directory, parsed as DataSharing roots, validated, and returned as a JSON
        /// array. Parse or validation failures return an error string after logging.
        /// </summary>
        [RequestSizeLimit(100000000)]
        public JsonResult OnPostImportSharedType(List<IFormFile> files, string configId)
        {

            IFormFile source = files[0];
            // configId becomes a folder name, so the resolved path is checked to stay strictly
            // inside the temp manager folder. Example: with base /tmp/M, configId "../x" resolves
            // to /tmp/x, whose relative path "../x" is rejected; an empty configId resolves to the
            // base itself and is rejected too.
            string tempManagerPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(System.IO.Path.GetTempPath(), TempManagerFolder));
            string dataFolderPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(tempManagerPath, configId));
            if (!IsSubFolderOf(tempManagerPath, dataFolderPath))
            {
                return new JsonResult("Error: Configuration cannot be loaded.");
            }
            try
            {
                // The folder is recreated empty, so files from an earlier import of the same
                // configuration do not remain.
                if (Directory.Exists(dataFolderPath))
                {
                    Directory.Delete(dataFolderPath, true);
                }

                Directory.CreateDirectory(dataFolderPath);
            }
            catch (Exception)
            {
            }

            try
            {
                Utility.Helper.UploadingFile(source, configId, dataFolderPath);
            }
            catch (Exception) { }

            // The path is built from the upload's own file name inside the data folder.
            Alachisoft.NCache.Common.Configuration.ConfigurationBuilder builder = new Alachisoft.NCache.Common.Configuration.ConfigurationBuilder(System.IO.Path.Combine(dataFolderPath, source.FileName));
            DataSharing[] dataSharing = null;
            try
            {
                // Any exception from registering, reading or validating is logged and answered
                // with the same invalid-XML message.
                builder.RegisterRootConfigurationObject(typeof(Alachisoft.NCache.Config.Dom.DataSharing));
                builder.ReadConfiguration();
                if (builder.Configuration != null)
                {
                    // The untyped configuration is copied into a typed DataSharing array for the
                    // validator and the JSON serializer.
                    dataSharing = new Alachisoft.NCache.Config.Dom.DataSharing[builder.Configuration.Length];

                    builder.Configuration.CopyTo(dataSharing, 0);
                }
                else
                {
                    return new JsonResult("Error: Configuration cannot be loaded.");
                }


                ConfigurationValidator validator = new ConfigurationValidator();
                validator.ValidateConfiguration(dataSharing);
            }
            catch (Exception e)
            {

                _logger.LogError("Error:" + e?.ToString());
                return new JsonResult("Error: The xml file does not seem to be valid.");
            }


            return new JsonResult(JArray.Parse(JsonConvert.SerializeObject(dataSharing)));

        }

        /// <summary>
        /// True only when folder lies strictly below baseFolder. Example: with base /a/b, folder
        /// /a/b/c gives "c" (true). Folders /a/b, /a and /a/x give ".", ".." and "../x", and all
        /// three are false. A rooted result, such as a folder on another drive, also fails.
        /// </summary>
        private static bool IsSubFolderOf(string baseFolder, string folder)
        {
            string relative = System.IO.Path.GetRelativePath(baseFolder, folder);
            return relative != "." && relative != ".."
                && !relative.StartsWith(".." + System.IO.Path.DirectorySeparatorChar, StringComparison.Ordinal)
                && !System.IO.Path.IsPathRooted(relative);
        }

        /// <summary>
        /// Extracts types from uploaded assemblies for query index configuration and returns them
        /// as a tree.
        /// </summary>
        [RequestSizeLimit(100000000)]
        public JsonResult OnPostQueryIndexExtractAssembly(List<IFormFile> files, string configid)
        {
            try
            {
                // Both arguments being null is treated as the request having exceeded the
                // 100000000-byte limit above, hence the size message. A single null argument
                // continues.
                if (files == null && configid == null)
                {
                    _logger.LogError("Error during extract assembly information files uploading limit reached. Max limit to  upload files is 100 MB ");

                    return new JsonResult("Error during extract assembly. See log files for details ");
                }
                // Runs before the extraction and before the merges below, which add the newly
                // extracted .NET, Java and JSON types to the stored entries.
                Utility.Helper.ClearSessionEntries();
                List<TreeObject> tempTree = _treeHelper.ExtractFiles(files, configid, true, true);
                // These three calls store what ExtractFiles put into _treeHelper;
                // OnPostGetAttributesQueryIndex later loads these entries back.
                AddDisplayTypeInCacheSession("DisplayType");
                AddJavaTypeInCacheSession();
                AddJsonTypeInCacheSession();
                return new JsonResult(JArray.Parse(JsonConvert.SerializeObject(tempTree)));
            }
            catch (Exception e)
            {
                _logger.LogError("Error during extract Assembly information :" + e?.ToString());

                return new JsonResult(e.Message);
            }
        }

        /// <summary>
        /// Reloads the stored types into _treeHelper first, then merges the fields found for
        /// datalist into the posted tree and returns the combined tree.
        /// </summary>
        public JsonResult OnPostGetAttributesQueryIndex(Dictionary<string, string> datalist, string exitingtree)
        {

            UpdateTreeHelperWithSessionEntry("DisplayType");

            var combineList = JsonConvert.SerializeObject(_treeHelper.GetFieldForQueryIndex(datalist));

            return new JsonResult(_treeHelper.GetCombineTree(combineList, exitingtree, false));
        }

        /// <summary>
        /// Adds _treeHelper's .NET types into the stored dictionary under constantsType, keeping
        /// existing keys. Example: stored {A} and helper {A, B} give {A, B}, with the stored A
        /// kept. The additions go into the dictionary returned for the key, which is not written
        /// back. When nothing is stored yet, the helper's dictionary itself is stored.
        /// </summary>
        private void AddDisplayTypeInCacheSession(string constantsType)
        {
            if (Utility.Helper.ContainTypeInfo(constantsType))
            {
                var objInCache = Utility.Helper.GetTypeInfo(constantsType);

                foreach (var pair in _treeHelper.DotNetType)
                {
                    if (!objInCache.ContainsKey(pair.Key))
                        objInCache.Add(pair.Key, pair.Value);
                }
            }

            else
            {
                Helper.AddCacheObject(constantsType, _treeHelper.DotNetType);
            }
        }
        /// <summary>
        /// Copies the stored .NET, Java and JSON type maps into _treeHelper, replacing its current
        /// maps. The Java and JSON keys are fixed constants; only the .NET key is a parameter.
        /// </summary>
        void UpdateTreeHelperWithSessionEntry(string constantsType)
        {

            Dictionary<string, Alachisoft.NCache.Common.AssemblyBrowser.TypeInfo> objInCache = Utility.Helper.GetTypeInfo(constantsType);
            _treeHelper.DotNetType = objInCache;

            Dictionary<string, List<Fields>> javaTypes = Utility.Helper.GetCacheObject<Dictionary<string, List<Fields>>>(Utility.Constants.JavaType);
            _treeHelper.JavaTypes = javaTypes;

            Dictionary<string, List<Utility.JsonAttribute>> jsonClasses = Utility.Helper.GetCacheObject<Dictionary<string, List<Utility.JsonAttribute>>>(Utility.Constants.JsonType);
            _treeHelper.JsonTypes = jsonClasses;

        }

        /// <summary>
        /// Same keep-existing merge as AddDisplayTypeInCacheSession, applied to the Java types
        /// under Constants.JavaType.
        /// </summary>
        private void AddJavaTypeInCacheSession()
        {
            if (Utility.Helper.ContainTypeInfo(Utility.Constants.JavaType))
            {
                var objInCache = Utility.Helper.GetCacheObject<Dictionary<string, List<Fields>>>(Utility.Constants.JavaType);

                foreach (var pair in _treeHelper.JavaTypes)
                {
                    if (!objInCache.ContainsKey(pair.Key))
                        objInCache.Add(pair.Key, pair.Value);
                }
            }
            else
            {
                Helper.AddCacheObject(Utility.Constants.JavaType, _treeHelper.JavaTypes);
            }

        }
        /// <summary>
        /// Same keep-existing merge, applied to the JSON types under Constants.JsonType.
        /// </summary>
        private void AddJsonTypeInCacheSession()
        {
            if (Utility.Helper.ContainTypeInfo(Utility.Constants.JsonType))
            {
                var objInCache = Utility.Helper.GetCacheObject<Dictionary<string, List<Utility.JsonAttribute>>>(Utility.Constants.JsonType);

                foreach (var pair in _treeHelper.JsonTypes)
                {
                    if (!objInCache.ContainsKey(pair.Key))
                        objInCache.Add(pair.Key, pair.Value);
                }
            }
            else
            {
                Helper.AddCacheObject(Utility.Constants.JsonType, _treeHelper.JsonTypes);
            }
        }


        /// <summary>
        /// Checks each node's authorization for the current securityModel, waiting synchronously on
        /// each async check. The first unauthorized node stops the loop and returns a
        /// securityException pair. Any other failure is only logged and the next node is tried, so
        /// true means no node was found unauthorized. An empty array also returns true.
        /// </summary>
        public JsonResult OnPostCheckNodes(string[] NodesIP, string configId)
        {
            foreach (string nodeIP in NodesIP)
            {
                try
                {
                    CacheNode cacheNode = nodeManager.CreateOrGet(nodeIP);
                    if (!cacheNode.IsNodeAuthorizedAsync(securityModel, cancellationToken).Result)
                        throw new SecurityException();
                }
                catch (SecurityException)
                {
                    // The user name is quoted when securityModel exists; otherwise an empty string
                    // fills that slot of the message.
                    string errorMsg = ErrorMessages.GetErrorMessage(ErrorCodes.Communication.NODE_NOT_AUTHORIZED, new string[] { securityModel == null ? "" : "'" + securityModel.UserName + "'", nodeIP });
                    _logger.LogError(errorMsg);
                    return new JsonResult(new KeyValuePair<string, string>("securityException", errorMsg));
                }
                catch (Exception e)
                {
                    _logger.LogError(e.Message, nodeIP);
                }
            }
            return new JsonResult(true);
        }

        #region Client Nodes Properties
        /// <summary>
        /// Returns the client node's security configuration for this cache as JSON, or an empty
        /// string when none is set. The cache name is lowercased to match the key of
        /// CacheConfigurationsMap.
        /// </summary>
        public JsonResult OnGetClientNodeSetting(string clientNodeIp, string configId)
        {
            try
            {
                ClusterCacheManager cluster = SessionCacheManager.GetCacheManager(configId) as ClusterCacheManager;
                CacheNode node = cluster.GetConnection(clientNodeIp);

                CacheConfiguration cacheConfiguration = cluster.GetClientConfiguration(node).CacheConfigurationsMap[cluster.CacheName.ToLower()];
                string JsonSetting = string.Empty;
                SecurityConfiguration securityConfiguration = cacheConfiguration.SecurityConfiguration;

                // With gMSA enabled the settings are returned as stored, without touching any
                // password.
                if (securityConfiguration != null && securityConfiguration.GmsaSettings != null &&  securityConfiguration.GmsaSettings.EnableGmsa)
                {
                    securityConfiguration.GmsaSettings.EnableGmsa = cacheConfiguration.SecurityConfiguration.GmsaSettings.EnableGmsa;

                    JsonSetting = JsonConvert.SerializeObject(securityConfiguration);
                }
                else if (securityConfiguration != null)
                {
                    if (securityConfiguration.GmsaSettings == null || !securityConfiguration.GmsaSettings.EnableGmsa)
                    {
                        // A stored password is decrypted before being returned. The credentials
                        // key is fetched from the first server node that answers. A failure adds a
                        // decryption failure notice on that node and moves on to the next. If
                        // every node fails, the password is returned as stored.
                        if (securityConfiguration.User != null && !string.IsNullOrEmpty(securityConfiguration.User.Password))
                        {
                            try
                            {
                                // do this only when the password is there.

                                if (cluster?.CacheSettings.CacheDeployment?.Servers?.NodesList != null)
                                {
                                    foreach (object serverNode in cluster.CacheSettings.CacheDeployment.Servers.NodesList)
                                    {
                                        CacheNode cacheNode = null;
                                        try
                                        {
                                            cacheNode = nodeManager.CreateOrGet(((Alachisoft.NCache.Config.NewDom.ServerNode)serverNode).IP);
                                            // The key is fetched and set just before DecryptKey on
                                            // the same node, and break leaves the loop after the
                                            // first success.
                                            EncryptionUtil.CredentialsEncryptionKey = cacheNode.GetCEKFromServer(securityModel, cancellationToken);

                                            securityConfiguration.User.Password = EncryptionUtil.DecryptKey(securityConfiguration.User.Password, isDataServiceEncryption: true);
                                            break;
                                        }
                                        catch (Exception ex)
                                        {
                                            cacheNode?.AddDecryptionFailureNotofication();
                                            _logger?.LogError(ex.ToString());
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                _logger?.LogError(ex.Message);
                            }
                        }

                        JsonSetting = JsonConvert.SerializeObject(securityConfiguration);
                    }
                }

                return new JsonResult(JsonSetting);

            }
            catch (Exception e)
            {
                _logger.LogError(e.ToString());
                return new JsonResult("error: " + e.Message);
            }

        }

        /// <summary>
        /// Saves security settings for a client node. The node is checked for authorization first,
        /// and gMSA is refused when OnPostCheckServersOSPlatform reports true. The posted settings
        /// then replace the cache's SecurityConfiguration in the client configuration, which is
        /// pushed with ConfigureClientNodeSecurity. An empty string means success.
        /// </summary>
        public JsonResult OnPostConfigureClientNodeSecurity(string securityconfiguration, string clientNodeIp, string configId)
        {
            try
            {
                CacheNode node = nodeManager.CreateOrGet(clientNodeIp);
                if (!node.IsNodeAuthorizedAsync(securityModel, cancellationToken).Result)
                    throw new SecurityException();
                SecurityConfiguration secConf = JsonConvert.DeserializeObject<SecurityConfiguration>(securityconfiguration);

                // This is to check if Linux servers are in the Cluster the GMSA setting are not applicable. 
                if ((bool)OnPostCheckServersOSPlatform(configId).Value && secConf.GmsaSettings != null && secConf.GmsaSettings.EnableGmsa)
                {
                    string errorMsg = "GMSA authentication is not supported on Linux platform.";
                    _logger.LogError(errorMsg);

                    return new JsonResult("error: " + errorMsg);
                }

                ClusterCacheManager cluster = SessionCacheManager.GetCacheManager(configId) as ClusterCacheManager;
                CacheNode cNode = cluster.GetConnection(clientNodeIp);


                ClientConfiguration clientConf = cluster.GetClientConfiguration(cNode);
                CacheConfiguration cacheConfiguration = clientConf.CacheConfigurationsMap[cluster.CacheName.ToLower()];
                // A SecurityConfiguration is created only when the posted one has no gMSA block,
                // enables gMSA, or carries a user; otherwise it stays null.
                if (cacheConfiguration.SecurityConfiguration == null)
                {
                    if (secConf.GmsaSettings == null || secConf.GmsaSettings.EnableGmsa || secConf.User != null)
                    {
                        cacheConfiguration.SecurityConfiguration = new SecurityConfiguration();
                    }

                }

                if (secConf != null)
                {
                    // Enabling gMSA clears any user credentials, so the two login modes are not
                    // set together.
                    if (secConf.GmsaSettings != null && secConf.GmsaSettings.EnableGmsa)
                    {
                        if (cacheConfiguration.SecurityConfiguration.GmsaSettings == null)
                        {
                            cacheConfiguration.SecurityConfiguration.GmsaSettings = new GmsaSettings();
                        }

                        cacheConfiguration.SecurityConfiguration.GmsaSettings.EnableGmsa = true;
                        cacheConfiguration.SecurityConfiguration.User = null;

                    }

                    // When both the user id and the password are empty, the user is removed.
                    if (string.IsNullOrEmpty(secConf?.User?.UserId) && string.IsNullOrEmpty(secConf?.User?.Password))
                    {
                        if (cacheConfiguration.SecurityConfiguration != null) cacheConfiguration.SecurityConfiguration.User = null;
                    }
                    else
                    {
                        // Credentials without gMSA drop the gMSA block. A non-empty password is
                        // then encrypted with the key from the first server node that answers,
                        // before saving.
                        if (secConf.GmsaSettings == null || !secConf.GmsaSettings.EnableGmsa)
                        {
                            cacheConfiguration.SecurityConfiguration.GmsaSettings = null;
                            if (!string.IsNullOrEmpty(secConf.User.Password))
                            {
                                if (cluster?.CacheSettings.CacheDeployment?.Servers?.NodesList != null)
                                {
                                    foreach (object serverNode in cluster.CacheSettings.CacheDeployment.Servers.NodesList)
                                    {
                                        try
                                        {
                                            EncryptionUtil.CredentialsEncryptionKey = nodeManager.CreateOrGet(((Alachisoft.NCache.Config.NewDom.ServerNode)serverNode).IP).GetCEKFromServer(securityModel, cancellationToken);
                                            secConf.User.Password = EncryptionUtil.EncryptKey(secConf.User.Password, isDataServiceEncryption: true);
                                            break;
                                        }
                                        catch (Exception ex)
                                        {
                                            // A server that fails is logged and the next one is tried; the error is
                                            // returned only when the last server fails too.
                                            _logger?.LogError(ex.ToString());
                                            if (serverNode == cluster.CacheSettings.CacheDeployment.Servers.NodesList[^1])
                                                return new JsonResult("Error: " + ex.Message);
                                        }

                                    }
                                }
                            }
                        }
                    }

                    // The posted object, with its password now encrypted when one was given,
                    // replaces the configuration adjusted above.
                    cacheConfiguration.SecurityConfiguration = secConf;
                }

                // Only this cache's entry was changed; the rest of clientConf is sent back as it
                // was read.
                cluster.ConfigureClientNodeSecurity(clientNodeIp, clientConf, cancellationToken);
                return new JsonResult("");
            }
            catch (SecurityException)
            {
                string errorMsg = ErrorMessages.GetErrorMessage(ErrorCodes.Communication.NODE_NOT_AUTHORIZED, new string[] { securityModel == null ? "" : "'" + securityModel.UserName + "'", clientNodeIp });
                _logger.LogError(errorMsg);
                return new JsonResult(new KeyValuePair<string, string>("securityException", errorMsg));
            }
            catch (Exception e)
            {
                _logger.LogError(e.ToString());
                return new JsonResult("error: " + e.Message);
            }
        }



        #endregion
    }

}
